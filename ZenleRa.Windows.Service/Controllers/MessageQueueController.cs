/*
 * Holds one first-in, first-out queue of messages per serial number in a single shared instance.
 * QueueMobileMessage creates a serial number's queue on first use and appends to it. GetMessage
 * takes the oldest message, or returns null when the serial number has no queue or an empty one.
 * Both lock the dictionary itself, so callers on different threads cannot interleave changes.
 */
using System.Collections.Generic;
using ZenleRa.Windows.Service.Model;

namespace ZenleRa.Windows.Service.Controllers
{
    public class MessageQueueController
    {
        public static MessageQueueController Current
        {
			get
			{
				return current;
			}
        }

        private MessageQueueController()
		{
			this.MobileMessageQueue = new Dictionary<int, Queue<MobileComPortMessage>>();
        }

        static MessageQueueController()
		{
			current = new MessageQueueController();
        }

        private Dictionary<int, Queue<MobileComPortMessage>> MobileMessageQueue
		{
			get
			{
				return this.mobileMessageQueue;
			}
			set
			{
				this.mobileMessageQueue = value;
			}
		}

        internal void QueueMobileMessage(int serialNumber, MobileComPortMessage message)
		{
			lock (this.MobileMessageQueue)
			{
				if (!this.MobileMessageQueue.ContainsKey(serialNumber))
				{
					this.MobileMessageQueue.Add(serialNumber, new Queue<MobileComPortMessage>());
				}

				this.MobileMessageQueue[serialNumber].Enqueue(message);
			}
        }

        internal MobileComPortMessage GetMessage(int serialNumber)
		{
			MobileComPortMessage ret = null;
			lock (this.MobileMessageQueue)
			{
				// Emptied queues stay in the dictionary and are reused by later messages.
				if (this.MobileMessageQueue.ContainsKey(serialNumber) && this.MobileMessageQueue[serialNumber].Count > 0)
				{
					ret = this.MobileMessageQueue[serialNumber].Dequeue();
				}
			}
			return ret;
        }

        private static MessageQueueController current;
		private Dictionary<int, Queue<MobileComPortMessage>> mobileMessageQueue;
    }
}
