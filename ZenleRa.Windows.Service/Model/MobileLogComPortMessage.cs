/*
 * Copies a mobile port message whose payload starts with a log timestamp, which is decoded on the
 * first read of LogDate and cached.
 */
using System;

namespace ZenleRa.Windows.Service.Model
{
    public class MobileLogComPortMessage : MobileComPortMessage
    {
        public MobileLogComPortMessage(MobileComPortMessage message)
        {
            //# Copy Over Values
            this.MessageName = message.MessageName;
            this.MessageType = message.MessageType;
            this.MobileId = message.MobileId;

            //# Copy Payload
            this.Payload = new byte[message.Payload.Length];
            // The payload goes into a new array, so later changes to the source message's array do
            // not reach this copy.
            message.Payload.CopyTo(this.Payload, 0);
        }

        public DateTime LogDate
        {
            get
            {
                if (this.logDate == DateTime.MinValue)
                {
                    // Date and time are six-digit numbers in day-month-year and hour-minute-second
                    // pairs, reordered to month/day/year for the invariant culture. A time of
                    // 93005 pads to 093005 and gives 09:30:05.
                    var time = BitConverter.ToInt32(this.Payload, 4);
                    var date = BitConverter.ToInt32(this.Payload, 0);

                    var paddedTime = string.Format("{0:000000}", time);
                    var paddedDate = string.Format("{0:000000}", date);

                    this.logDate = DateTime.Parse(string.Format("{0}/{1}/{2} {3}:{4}:{5}", paddedDate.Substring(2, 2), paddedDate.Substring(0, 2), paddedDate.Substring(4, 2), paddedTime.Substring(0, 2), paddedTime.Substring(2, 2), paddedTime.Substring(4, 2)), System.Globalization.CultureInfo.InvariantCulture);
                }
                return this.logDate;
            }
        }

        private DateTime logDate = DateTime.MinValue;
    }
}
