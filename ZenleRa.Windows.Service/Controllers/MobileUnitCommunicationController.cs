/*
 * Drives a radio modem on a serial port to poll a list of mobile units, download and clear their
 * logs, and report their state to a server over TCP. Start runs a main thread that finds the
 * modem's port and then a ping thread. Each round of that thread takes at least ten seconds and
 * walks the units read from mobileUnits.txt: it pings each one, tracks in-range and
 * signal-strength changes, sends queued settings and saves downloaded logs under unitLogs, and a
 * thread per unit then uploads those files. Every modem exchange goes through
 * SendMessageWaitForResponse, which writes bytes and waits for ReadFromComPort, on the port's
 * event thread, to parse the reply into currentMessage and pulse. sendMessageLock keeps one unit's
 * select-then-send sequence apart from another thread's, and shutDownRequest, set by Stop, ends
 * the loops.
 */
using ZenleRa.Data.Model.Public;
using ZenleRa.Windows.Service.Common.Controllers;
using ZenleRa.Windows.Service.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Globalization;

namespace ZenleRa.Windows.Service.Controllers
{
    public class MobileUnitCommunicationController
    {
        /// <summary>
        /// A command-mode reply counts as success only when its whole trimmed text equals this, so
        /// "OK\r" matches but "OK\rOK" does not.
        /// </summary>
        private const string COMMAND_RESPONSE_OK = "OK";
        /// <summary>
        /// The constructor is private, so every caller shares this one instance and with it one
        /// port, one unit list and one set of threads.
        /// </summary>
        public static MobileUnitCommunicationController Current { get { return MobileUnitCommunicationController.current; } }
        /// <summary>
        /// Three-letter names read from bytes 2 to 4 of a reply frame by ReadFromComPort; each is
        /// the reply one request below waits for.
        /// </summary>
        private const string MOBILE_DOWNLOAD_LOG = "MDL";
        private const string MOBILE_LOG_SETTINGS = "MDS";
        private const string MOBILE_ACKNOWLEDGE_SETTING_LOG_SETTINGS = "MAS";
        private const string MOBILE_ACKNOWLEDGE_LOG_CLEARED = "MAC";
        private const string MOBILE_DOWNLOAD_COMPLETE = "MDC";
        private const string MOBILE_ACKNOWLEDGE_HELLO = "MAH";
        /// <summary>
        /// A unit marked in range is reported out of range only once its count of silent rounds
        /// exceeds this, so the fourth miss in a row is the first that can flip it.
        /// </summary>
        private const int MAX_IN_RANGE_COUNT = 3;
        /// <summary>
        /// A move across this level is reported even when it is small; see the rule in
        /// PingThreadStart.
        /// </summary>
        private const int MOBILE_SIGNAL_STRENGTH_THRESHOLD = 30;
        private static MobileUnitCommunicationController current = new MobileUnitCommunicationController();
        /// <summary>
        /// Only the lists that threads add to are made here; the unit list loads lazily on first
        /// use.
        /// </summary>
        private MobileUnitCommunicationController()
        {
            this.uploadThreads = new List<Thread>();
            this.currentlyUploadingSerialNumbers = new List<int>();
        }

        #region Private Members

        private Thread mainThread;
        private Thread pingThread;
        /// <summary>
        /// Set once the main thread starts and never cleared in this class, so a later Start does
        /// nothing, even after Stop.
        /// </summary>
        private bool isMainThreadRunning;
        /// <summary>
        /// Guards currentMessage and is the monitor that SendMessageWaitForResponse waits on and
        /// ReadFromComPort pulses.
        /// </summary>
        private object waitingForMessage = new object();
        private object mainThreadLock = new object();
        private object pingThreadLock = new object();
        private bool isPingThreadRunning;
        private SerialPort mainPort;
        /// <summary>
        /// Stays empty until FindComPort gets a command-mode reply on a port; PingOnDemand reads
        /// empty as no base station.
        /// </summary>
        private string currentComPort = String.Empty;
        /// <summary>
        /// Last parsed reply, written by ReadFromComPort and read by whichever thread is waiting;
        /// null means nothing arrived before the timeout.
        /// </summary>
        private ComPortMessage currentMessage;
        /// <summary>
        /// Held across a whole unit exchange, select and then send with retries. C# locks are
        /// reentrant, so SetMobileIdCommand taking it again inside a caller's lock does not block.
        /// </summary>
        private object sendMessageLock = new object();
        /// <summary>
        /// The unit and network the modem is addressed to now; -1 means none yet, so the first
        /// SetMobileIdCommand sends the select command.
        /// </summary>
        private int lastMobileIdSet = -1;
        private int lastNetworkIdSet = -1;
        /// <summary>
        /// Loaded lazily from mobileUnits.txt, replaced by UpdateVehicles and guarded by
        /// mobileUnitListLock.
        /// </summary>
        private List<MobileUnitInfo> units;
        private object mobileUnitListLock = new object();
        private List<Thread> uploadThreads;
        /// <summary>
        /// Serials with an upload thread running; the list object is its own lock. The ping loop
        /// downloads no new logs for these units while their files are being sent.
        /// </summary>
        private List<int> currentlyUploadingSerialNumbers;
        private object serverListenWaitHandle = new object();
        /// <summary>
        /// Set only by Stop and checked between steps by each loop here.
        /// </summary>
        private bool shutDownRequest;
        #endregion

        #region Start

        /// <summary>
        /// Main Start Method for the Thread
        /// </summary>
        public void Start()
        {
            // The outer test skips the lock in the common case; the inner test keeps two racing
            // callers from starting two main threads.
            if (!this.isMainThreadRunning)
            {
                lock (this.mainThreadLock)
                {
                    if (!this.isMainThreadRunning)
                    {
                        this.mainThread = new System.Threading.Thread(this.MainThreadStart);
                        this.mainThread.Start();
                        this.isMainThreadRunning = true;
                    }
                }
            }
        }

        #endregion

        #region Stop

        /// <summary>
        /// Stop Method to Shut down Processes created from this thread
        /// </summary>
        public void Stop()
        {
            // The ping loop, log download, upload loop and port search all read this flag and stop
            // at their next check; an exchange already waiting on the modem still runs to its
            // timeout.
            this.shutDownRequest = true;
            // Monitor.Pulse must be called while holding the lock on the object it pulses, so the
            // lock is taken just to wake a thread waiting on serverListenWaitHandle.
            lock (this.serverListenWaitHandle)
            {
                Monitor.Pulse(this.serverListenWaitHandle);
            }
        }
        #endregion

        #region Public SP Methods

        /// <summary>
        /// Returns null when the serial is unknown, when the unit gives no settings reply in three
        /// tries, or when an error is thrown, which is written to error.txt.
        /// </summary>
        internal MobileLogSettingsComPortMessage GetLogSettings(int serialNumber)
        {
            MobileLogSettingsComPortMessage settings = null;
            try
            {
                MobileUnitInfo unit = this.GetMobileUnit(serialNumber);
                if (unit != null)
                {
                    settings = SendGetLogSettings(unit);
                }
            }
            catch (Exception err)
            {
                this.WriteError(err);
            }
            return settings;
        }

        /// <summary>
        /// Returns CLIENT_RESPONSE_OK on an acknowledged write, and CLIENT_RESPONSE_QUEUED when the
        /// unit did not answer and the settings were queued for the next time it replies to a ping.
        /// It returns CLIENT_RESPONSE_FAILED for an unknown serial or an error.
        /// </summary>
        internal int SetLogSettings(int serialNumber, MobileLogSettingsComPortMessage settings)
        {
            int returnValue = Constants.CLIENT_RESPONSE_FAILED;
            try
            {
                MobileUnitInfo unit = this.GetMobileUnit(serialNumber);
                if (unit != null)
                {
                    returnValue = SendSetLogSettings(unit, settings);
                }
            }
            catch (Exception err)
            {
                this.WriteError(err);
            }
            return returnValue;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Runs for the life of the service, and FindComPort blocks until a port answers or
        /// shutdown is asked. The ping thread is joined first because it is what starts upload
        /// threads; each upload is then joined, and the port is closed in finally whether the loop
        /// ended or threw.
        /// </summary>
        private void MainThreadStart()
        {
            try
            {
                this.FindComPort();
                // An empty port name here means the search ended by shutdown, so nothing else
                // starts.
                if (!String.IsNullOrWhiteSpace(this.currentComPort))
                {
                    this.StartPingThread();
                    this.pingThread.Join();
                    foreach (Thread uploadThread in this.uploadThreads)
                    {
                        uploadThread.Join();
                    }
                }
            }
            catch (Exception err)
            {
                this.WriteError(err);

            }
            finally
            {
                this.CloseSerialPort();
            }
        }

        /// <summary>
        /// Same double-checked pattern as Start; the flag is never reset, so one ping thread runs
        /// per instance.
        /// </summary>
        private void StartPingThread()
        {
            if (!this.isPingThreadRunning)
            {
                lock (this.pingThreadLock)
                {
                    if (!this.isPingThreadRunning)
                    {
                        this.pingThread = new System.Threading.Thread(this.PingThreadStart);
                        this.pingThread.Start();
                        this.isPingThreadRunning = true;
                    }
                }
            }
        }

        /// <summary>
        /// SingleOrDefault gives null for an unknown serial but throws InvalidOperationException
        /// when two entries share it; GetLogSettings and SetLogSettings catch that and write it as
        /// an error.
        /// </summary>
        internal MobileUnitInfo GetMobileUnit(int serialNumber)
        {
            return this.GetMobileUnitsInfo().Where(u => u.SerialNumber == serialNumber).SingleOrDefault();
        }

        /// <summary>
        /// Replaces the whole unit list from text such as "101,5;102,7", which gives two units,
        /// serial then network id per entry. Entries become new objects, so in-range state, last
        /// clear and signal strength held for the old list are not carried over, and the new list
        /// is saved at once. Fields after the second comma are ignored, and empty entries from a
        /// doubled ';' are dropped.
        /// </summary>
        internal bool UpdateVehicles(string vehiclesInfo)
        {
            bool successful = true;
            lock (this.mobileUnitListLock)
            {
                string[] uInfo = vehiclesInfo.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string[] u = null;
                MobileUnitInfo newUnit = null;
                units = new List<MobileUnitInfo>();
                // A malformed entry stops parsing there; the units parsed before it are kept and
                // still written to the file, and false is returned.
                try
                {
                    foreach (string unit in uInfo)
                    {
                        u = unit.Split(new char[] { ',' });
                        newUnit = new MobileUnitInfo();
                        newUnit.SerialNumber = Convert.ToInt32(u[0]);
                        newUnit.NetworkId = Convert.ToInt32(u[1]);
                        this.units.Add(newUnit);
                    }
                }
                catch (Exception err)
                {
                    this.WriteError(err);
                    successful = false;
                }
                this.WriteMobileUnitsInfo(this.units);
            }
            return successful;
        }

        /// <summary>
        /// Returns the shared list itself, not a copy, and reads the file only the first time. Each
        /// line is tab-separated: serial, network id, in-range as True or False, and an optional
        /// last-clear time, the layout WriteMobileUnitsInfo writes. A bad line stops the load there
        /// and keeps the units read before it; a missing file gives an empty list.
        /// </summary>
        private List<MobileUnitInfo> GetMobileUnitsInfo()
        {
            lock (this.mobileUnitListLock)
            {
                if (this.units == null)
                {
                    this.units = new List<MobileUnitInfo>();
                    try
                    {
                        // The file sits beside the entry assembly, so it follows the service's
                        // install folder rather than the working directory.
                        string filePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\mobileUnits.txt";
                        if (File.Exists(filePath))
                        {
                            foreach (string fileLine in File.ReadLines(filePath))
                            {
                                string[] fileInfo = fileLine.Split(new char[] { '\t' });
                                MobileUnitInfo mobileInfo = new MobileUnitInfo();
                                mobileInfo.SerialNumber = Convert.ToInt32(fileInfo[0]);
                                mobileInfo.NetworkId = Convert.ToInt32(fileInfo[1]);
                                mobileInfo.InRange = Convert.ToBoolean(fileInfo[2]);
                                if (fileInfo.Length > 3)
                                {
                                    mobileInfo.LastLogClear = Convert.ToDateTime(fileInfo[3]);
                                }
                                this.units.Add(mobileInfo);
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        this.WriteError(err);
                    }
                }
            }
            return this.units;
        }

        /// <summary>
        /// Overwrites mobileUnits.txt with one line per unit. The time is written with the current
        /// culture's ToString and read back with Convert.ToDateTime, so the round trip relies on
        /// the culture staying the same. Taking mobileUnitListLock again inside UpdateVehicles'
        /// lock is allowed because C# locks are reentrant.
        /// </summary>
        private void WriteMobileUnitsInfo(List<MobileUnitInfo> units)
        {
            string filePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\mobileUnits.txt";
            lock (this.mobileUnitListLock)
            {
                using (TextWriter writer = new StreamWriter(filePath, false))
                {
                    foreach (var unit in units)
                    {
                        writer.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}", unit.SerialNumber, unit.NetworkId, unit.InRange, unit.LastLogClear));
                    }
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// A round pings every unit in list order, then sleeps so the round lasts at least 10
        /// seconds: a 3-second round sleeps 7 seconds, a 12-second round not at all. State changes
        /// go to the server first and are kept locally only when it answers 1, so a failed send is
        /// tried again next round. The unit file is rewritten only after an in-range change or a
        /// saved log batch.
        /// </summary>
        private void PingThreadStart()
        {
            List<MobileUnitInfo> units = null;
            DateTime startTime;
            DateTime endTime;
            TimeSpan ts;
            bool needToWrite = false;
            MobileComPortMessage mobileMessage = null;
            while (!this.shutDownRequest)
            {
                startTime = DateTime.Now;
                needToWrite = false;
                try
                {
                    // UpdateVehicles replaces the field rather than this list, so a round already
                    // under way keeps walking the units it started with.
                    units = this.GetMobileUnitsInfo();
                    foreach (MobileUnitInfo unit in units)
                    {
                        // The ping counts as this round's first message; GetAllLogs adds one per
                        // log and one for the completion reply.
                        unit.MessageCountThisRound = 1;
                        mobileMessage = null;
                        if (this.shutDownRequest)
                            break;
                        mobileMessage = PingUnit(unit);
                        // Any mobile-frame reply counts as heard, whatever its name, and this is
                        // where queued settings for the unit are sent, since it has just answered.
                        if (mobileMessage != null && mobileMessage.MessageType == ComPortMessage.ComMessageType.Mobile)
                        {
                            unit.InRangeChangeCount = 0;
                            this.SendQueuedMessages(unit);
                        }
                        if (unit.InRange)
                        {
                            // A null reply (unit not selected or no answer) and a blank read both
                            // count as silence, while a command-type reply neither raises nor
                            // resets the count. With MAX_IN_RANGE_COUNT 3, silent rounds take the
                            // count to 1, 2, 3 and then 4, and only at 4 is the server told. If
                            // that call fails, the count keeps rising and the change is tried
                            // again each later round.
                            if (mobileMessage == null || mobileMessage.MessageType == ComPortMessage.ComMessageType.None)
                            {
                                unit.InRangeChangeCount++;
                                if (unit.InRangeChangeCount > MAX_IN_RANGE_COUNT && this.SendServerVehicleStatusChange(false, unit.SerialNumber))
                                {
                                    unit.InRange = false;
                                    unit.InRangeChangeCount = 0;
                                    needToWrite = true;
                                }
                            }
                        }
                        // Coming back in range needs just one mobile reply and an accepted server
                        // message, unlike going out of range.
                        if (!unit.InRange && mobileMessage != null && mobileMessage.MessageType == ComPortMessage.ComMessageType.Mobile)
                        {
                            if (this.SendServerVehicleStatusChange(true, unit.SerialNumber))
                            {
                                unit.InRangeChangeCount = 0;
                                unit.InRange = true;
                                needToWrite = true;
                            }
                        }
                        if (!this.shutDownRequest)
                        {
                            if (mobileMessage != null && unit.InRange)
                            {
                                // The reading is sent when it moves by 5 or more, or when it
                                // crosses 30 and moves by more than 2. From a stored 28, a new 32
                                // moves only 4, but it crosses 30 and moves more than 2, so it is
                                // sent; 29 to 31 moves 2 and is not. A value of exactly 30 on
                                // either side never counts as a crossing.
                                if (Math.Abs(unit.SignalStrength - mobileMessage.SignalStrength) >= 5 ||
                                    (
                                        (mobileMessage.SignalStrength < MOBILE_SIGNAL_STRENGTH_THRESHOLD && unit.SignalStrength > MOBILE_SIGNAL_STRENGTH_THRESHOLD) || (mobileMessage.SignalStrength > MOBILE_SIGNAL_STRENGTH_THRESHOLD && unit.SignalStrength < MOBILE_SIGNAL_STRENGTH_THRESHOLD)
                                    ) && Math.Abs(mobileMessage.SignalStrength - unit.SignalStrength) > 2)
                                {
                                    if (this.SendServerVehicleSignalStrength(unit.SerialNumber, mobileMessage.SignalStrength))
                                    {
                                        unit.SignalStrength = mobileMessage.SignalStrength;
                                    }
                                }
                                if (this.shutDownRequest)
                                    break;
                            }
                            bool uploading;
                            lock (this.currentlyUploadingSerialNumbers)
                            {
                                uploading = this.currentlyUploadingSerialNumbers.Contains(unit.SerialNumber);
                            }
                            // Logs are fetched only from a unit that answered this round, is in
                            // range and has no upload running; an upload starts only after the
                            // files are saved and the unit has acknowledged the clear.
                            if (!uploading && mobileMessage != null && unit.InRange)
                            {
                                this.GetAllLogs(unit);
                                if (unit.LogMessages.Count > 0)
                                {
                                    if (this.SaveLogsToDisk(unit))
                                    {
                                        needToWrite = true;
                                        if (this.shutDownRequest)
                                            break;
                                        this.StartUploadThread(unit);
                                    }
                                }

                            }
                        }
                    }

                    if (needToWrite)
                    {
                        this.WriteMobileUnitsInfo(this.units);
                    }
                }
                catch (Exception err)
                {
                    this.WriteError(err);
                }
                endTime = DateTime.Now;
                ts = endTime - startTime;
                if (!this.shutDownRequest && ts.TotalMilliseconds < 10000)
                {
                    Thread.Sleep(10000 - (int)ts.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// Works through every queued message for the unit; only settings messages are sent, and
        /// others are fetched and passed over. The send uses queueMessage false, so a failed one is
        /// not queued again here, and a success is confirmed to the server.
        /// </summary>
        private void SendQueuedMessages(MobileUnitInfo mobileInfo)
        {
            MobileComPortMessage cpMessage = MessageQueueController.Current.GetMessage(mobileInfo.SerialNumber);
            while (cpMessage != null)
            {
                if (cpMessage is MobileLogSettingsComPortMessage)
                {
                    int response = this.SendSetLogSettings(mobileInfo, (MobileLogSettingsComPortMessage)cpMessage, false);
                    if (response == Constants.CLIENT_RESPONSE_OK)
                    {
                         this.SendServerVehicleSettingsConfirm(mobileInfo.SerialNumber);
                    }
                }
                cpMessage = MessageQueueController.Current.GetMessage(mobileInfo.SerialNumber);
            }
        }

        /// <summary>
        /// The serial is registered before the thread starts, so the next ping round already sees
        /// the upload as running; the thread removes it when its loop ends.
        /// </summary>
        private void StartUploadThread(MobileUnitInfo mobileInfo)
        {
            Thread uploadThread = new Thread(this.UploadLogsThreadStart);
            lock (this.currentlyUploadingSerialNumbers)
            {
                this.currentlyUploadingSerialNumbers.Add(mobileInfo.SerialNumber);
            }
            uploadThread.Start(mobileInfo);
            this.uploadThreads.Add(uploadThread);
        }

        /// <summary>
        /// Sends each saved log file for the unit, in name order, as one server message, and
        /// deletes a file only when the server answers 1. A file that fails stays on disk and goes
        /// out with a later upload, and an error on one file is written before the loop moves to
        /// the next. Shutdown stops it after the current file.
        /// </summary>
        private void UploadLogsThreadStart(object parameter)
        {
            MobileUnitInfo mobileInfo = (MobileUnitInfo)parameter;
            string basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string logFilePath = Path.Combine(basePath, "unitLogs");
            string unitDirectory = Path.Combine(logFilePath, mobileInfo.SerialNumber.ToString());
            string[] files = Directory.GetFiles(unitDirectory);
            // An empty directory leaves nothing to send, but the serial is still removed below so
            // downloads resume.
            if (files.Length > 0)
            {
                byte[] logData = null;
                int length = 0;
                List<string> orderedFiles = files.OrderBy(f => f).ToList();
                foreach (string file in orderedFiles)
                {
                    length = 0;
                    try
                    {
                        using (FileStream fileStream = File.OpenRead(file))
                        {
                            do
                            {
                                logData = new byte[fileStream.Length];
                                length += fileStream.Read(logData, length, (int)fileStream.Length);
                            }
                            while (length != fileStream.Length);
                            fileStream.Close();
                        }
                        if (this.SendServerVehicleLog(mobileInfo.SerialNumber, logData))
                        {
                            File.Delete(file);
                        }
                        if (this.shutDownRequest)
                            break;
                    }
                    catch (Exception err)
                    {
                        this.WriteError(err);
                    }
                }
            }
            lock (this.currentlyUploadingSerialNumbers)
            {
                this.currentlyUploadingSerialNumbers.Remove(mobileInfo.SerialNumber);
            }
        }

        /// <summary>
        /// Writes each downloaded log to its own file under unitLogs\&lt;serial&gt;, then asks the
        /// unit to clear its logs. Only an acknowledged clear returns true and sets LastLogClear.
        /// Otherwise the files written in this call are deleted, and as the clear was not
        /// acknowledged, a later round downloads the logs again.
        /// </summary>
        private bool SaveLogsToDisk(MobileUnitInfo unit)
        {
            bool rtnValue = true;
            string basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string logFilePath = Path.Combine(basePath, "unitLogs");
            string unitDirectory = Path.Combine(logFilePath, unit.SerialNumber.ToString());
            if (!Directory.Exists(unitDirectory))
            {
                Directory.CreateDirectory(unitDirectory);
            }

            List<string> filesWritten = new List<string>();
            try
            {
                string filePath = String.Empty;
                foreach (MobileLogComPortMessage message in unit.LogMessages)
                {
                    // The file name is the log date with space, ':', '/' and '\' replaced by '_'.
                    // A log whose date text is already taken gets a '_' more, so no file is
                    // overwritten and the rollback below deletes only the files written here.
                    filePath = Path.Combine(unitDirectory, message.LogDate.ToString().Replace(' ', '_').Replace(':', '_').Replace('/', '_').Replace('\\', '_'));
                    while (File.Exists(filePath))
                    {
                        filePath += "_";
                    }
                    using (FileStream outStream = File.OpenWrite(filePath))
                    {
                        outStream.Write(message.Payload, 0, message.Payload.Length);
                    }
                    filesWritten.Add(filePath);
                }
                // Emptied once all files are written, before the clear is sent, so the next round
                // starts with no leftover batch.
                unit.LogMessages.Clear();
                if (this.SendClearLogs(unit))
                {
                    unit.LastLogClear = DateTime.Now;
                }
                else
                {
                    throw new Exception("Logs not cleared");
                }
            }
            catch
            {
                rtnValue = false;
                foreach (string fileName in filesWritten)
                {
                    File.Delete(fileName);
                }
            }
            return rtnValue;
        }
        /// <summary>
        /// Selects the unit, sends the hello frame and, when the reply is the hello
        /// acknowledgement, reads the signal strength into the returned message. Returns null when
        /// the unit can't be selected or nothing arrives; another mobile reply is returned without
        /// its strength set. The whole sequence holds sendMessageLock, so no other exchange slips
        /// in between select and hello.
        /// </summary>
        private MobileComPortMessage PingUnit(MobileUnitInfo unit)
        {
            MobileComPortMessage rtnValue = null;
            lock (this.sendMessageLock)
            {
                if (!this.SetMobileIdCommand(unit.SerialNumber, unit.NetworkId))
                {
                    return null;
                }
                SetUnitMessageSent(unit, "Ping");
                rtnValue = this.SendHelloMessage();
                if (rtnValue != null && rtnValue.MessageName == MOBILE_ACKNOWLEDGE_HELLO)
                {
                    unit.LastResponseDate = DateTime.Now;
                    // The strength query is a command-mode line, so "+++" comes first; the query
                    // itself ends with CN, the command SendExitCommandMode sends on its own.
                    this.SendCommandMessage();
                    rtnValue.SignalStrength = this.GetSignalStrength();
                }
            }
            return rtnValue;
        }

        private void SetUnitMessageSent(MobileUnitInfo unit, string message)
        {
            unit.LastMessageSent = message;
            unit.LastMessageSentDate = DateTime.Now;
        }

        /// <summary>
        /// Answers an on-demand ping with four BitConverter bytes in machine byte order: the signal
        /// strength, or a PING_ERROR_CODE constant for no base-station port, unknown unit, a lock
        /// that stayed busy, or no answer. Any exception, such as a strength reply that isn't hex,
        /// maps to the no-answer code.
        /// </summary>
        internal byte[] PingOnDemand(MobileUnitInfo unit)
        {
            List<byte> rtnBytes = new List<byte>();
            if (this.currentComPort == String.Empty)
            {
                rtnBytes.AddRange(BitConverter.GetBytes(Constants.PING_ERROR_CODE_BASE_STATION_NOT_RESPONDING));
            }
            else
            {
                if (unit != null)
                {
                    try
                    {
                        // Waits up to 8 seconds for the poll loop or another caller to free
                        // sendMessageLock, then releases it at once; PingUnit takes it again for
                        // the real exchange.
                        bool isLocked = Monitor.TryEnter(this.sendMessageLock, 8000);
                        if (isLocked)
                        {
                            Monitor.Exit(this.sendMessageLock);
                            MobileComPortMessage message = this.PingUnit(unit);
                            if (message != null && message.MessageName == MOBILE_ACKNOWLEDGE_HELLO)
                            {
                                rtnBytes.AddRange(BitConverter.GetBytes((int)message.SignalStrength));
                            }
                            else
                            {
                                rtnBytes.AddRange(BitConverter.GetBytes(Constants.PING_ERROR_CODE_UNIT_NOT_RESPONDING));
                            }
                        }
                        else
                        {
                            rtnBytes.AddRange(BitConverter.GetBytes(Constants.PING_ERROR_CODE_CAN_NOT_LOCK));
                        }
                    }
                    catch
                    {
                        rtnBytes.AddRange(BitConverter.GetBytes(Constants.PING_ERROR_CODE_UNIT_NOT_RESPONDING));
                    }
                }
                else
                {
                    rtnBytes.AddRange(BitConverter.GetBytes(Constants.PING_ERROR_CODE_NO_SUCH_UNIT));
                }
            }
            return rtnBytes.ToArray();
        }

        /// <summary>
        /// One comma-separated line per unit, nine fields in the order below, ending in CRLF. Dates
        /// and bools use current-culture text, and a null last-message field comes out empty.
        /// </summary>
        internal string GetUnitsStatus()
        {
            StringBuilder rtnString = new StringBuilder();
            List<MobileUnitInfo> units = this.GetMobileUnitsInfo();
            foreach (MobileUnitInfo mobileInfo in units)
            {
                rtnString.AppendFormat("{0},{1},{2},{3},{4},{5},{6},{7},{8}\r\n",
                    mobileInfo.SerialNumber,
                    mobileInfo.InRange,
                    mobileInfo.LastLogClear,
                    mobileInfo.MessageCountThisRound,
                    mobileInfo.LastMessageSent, 
                    mobileInfo.LastMessageSentDate, 
                    mobileInfo.SignalStrength, 
                    mobileInfo.LastResponseDate,
                    mobileInfo.LogMessagesLastDownloadAttempt);
            }
            return rtnString.ToString();
        }

        /// <summary>
        /// Asks for logs one at a time until a reply is not a log frame. The batch joins
        /// unit.LogMessages only when that last reply is the download-complete frame; on silence,
        /// another reply or shutdown it is dropped. Three log frames then the complete frame give
        /// three logs, LogMessagesLastDownloadAttempt 3 and MessageCountThisRound 1 + 3 + 1 = 5.
        /// When no log arrives, LogMessagesLastDownloadAttempt is left as it was.
        /// </summary>
        private void GetAllLogs(MobileUnitInfo unit)
        {
            MobileComPortMessage response = this.SendGetLog(unit);
            List<MobileLogComPortMessage> logMessages = new List<MobileLogComPortMessage>();
            bool firstLoop = true;
            while (!this.shutDownRequest && response != null && response.MessageName == MOBILE_DOWNLOAD_LOG)
            {
                if (firstLoop)
                {
                    unit.LogMessagesLastDownloadAttempt = 0;
                    firstLoop = false;
                }
                unit.LogMessagesLastDownloadAttempt++;
                unit.MessageCountThisRound += 1;
                var logMessage = new MobileLogComPortMessage(response);
                logMessages.Add(logMessage);
                response = this.SendGetLog(unit);
            }
            if (response != null && response.MessageName == MOBILE_DOWNLOAD_COMPLETE)
            {
                unit.MessageCountThisRound++;
                unit.LogMessages.AddRange(logMessages);
            }
        }


        /// <summary>
        /// Up to three tries of 5 seconds each; the first mobile-frame reply is returned whatever
        /// its name, and GetAllLogs checks the name. Null when the unit can't be selected, nothing
        /// arrives, or an error is written.
        /// </summary>
        private MobileComPortMessage SendGetLog(MobileUnitInfo unit)
        {
            MobileComPortMessage rtnValue = null;
            try
            {
                // The frame is 8 bytes: the five ASCII bytes, then three zero bytes. In the layout
                // ReadFromComPort parses, those last three are the id and the payload length.
                byte[] buffer = new byte[8];
                this.GetBytes("~~BRL").CopyTo(buffer, 0);
                lock (this.sendMessageLock)
                {
                    bool unitSelected = this.SetMobileIdCommand(unit.SerialNumber, unit.NetworkId);
                    ComPortMessage message = null;
                    for (int i = 0; unitSelected && i < 3; i++)
                    {
                        this.SetUnitMessageSent(unit, "Get Log");
                        message = this.SendMessageWaitForResponse(buffer, 5000);
                        if (message is MobileComPortMessage)
                        {
                            unit.LastResponseDate = DateTime.Now;
                            rtnValue = (MobileComPortMessage)message;
                            break;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                WriteError(err);
            }
            return rtnValue;
        }

        /// <summary>
        /// Three 5-second tries; true only for the log-cleared acknowledgement, and any other reply
        /// is tried again.
        /// </summary>
        private bool SendClearLogs(MobileUnitInfo unit)
        {
            bool rtnValue = false;
            byte[] buffer = new byte[8];
            this.GetBytes("~~BCL").CopyTo(buffer, 0);
            lock (this.sendMessageLock)
            {
                bool unitSelected = this.SetMobileIdCommand(unit.SerialNumber, unit.NetworkId);
                ComPortMessage message = null;
                for (int i = 0; unitSelected && i < 3; i++)
                {
                    this.SetUnitMessageSent(unit, "Clear Logs");
                    message = this.SendMessageWaitForResponse(buffer, 5000);
                    if (message != null && message is MobileComPortMessage && message.MessageName == MOBILE_ACKNOWLEDGE_LOG_CLEARED)
                    {
                        unit.LastResponseDate = DateTime.Now;
                        rtnValue = true;
                        break;
                    }
                }
            }
            return rtnValue;
        }

        /// <summary>
        /// Three 3-second tries; only the settings reply is accepted and wrapped. Null when the
        /// unit can't be selected or never sends it.
        /// </summary>
        private MobileLogSettingsComPortMessage SendGetLogSettings(MobileUnitInfo unit)
        {
            MobileLogSettingsComPortMessage settings = null;
            byte[] buffer = new byte[8];
            this.GetBytes("~~BRS").CopyTo(buffer, 0);
            lock (this.sendMessageLock)
            {
                bool unitSelected = this.SetMobileIdCommand(unit.SerialNumber, unit.NetworkId);
                ComPortMessage message = null;
                for (int i = 0; unitSelected && i < 3; i++)
                {
                    this.SetUnitMessageSent(unit, "Get Log Settings");
                    message = this.SendMessageWaitForResponse(buffer, 3000);
                    if (message != null && message is MobileComPortMessage && message.MessageName == MOBILE_LOG_SETTINGS)
                    {
                        unit.LastResponseDate = DateTime.Now;
                        settings = new MobileLogSettingsComPortMessage((MobileComPortMessage)message);
                        break;
                    }
                }
            }
            return settings;
        }

        /// <summary>
        /// Overload for outside callers: an unanswered write is queued for later.
        /// </summary>
        private int SendSetLogSettings(MobileUnitInfo unit, MobileLogSettingsComPortMessage settings)
        {
            return this.SendSetLogSettings(unit, settings, true);
        }
        /// <summary>
        /// The frame is 50 bytes: the five-byte name, zeros at 5 and 6, the payload length 42 at
        /// byte 7 and the settings bytes from byte 8, so 8 + 42 = 50. Each try waits the default 10
        /// seconds. With queueMessage true, a write with no acknowledgement, including one where
        /// the unit could not be selected, is queued and QUEUED is returned instead of FAILED.
        /// </summary>
        private int SendSetLogSettings(MobileUnitInfo unit, MobileLogSettingsComPortMessage settings, bool queueMessage)
        {
            int rtnValue = Constants.CLIENT_RESPONSE_FAILED;
            byte[] buffer = new byte[50];
            this.GetBytes("~~BSS").CopyTo(buffer, 0);
            // On a little-endian machine bytes[0] is the low byte, so the one-byte length field
            // holds 42.
            byte[] bytes = BitConverter.GetBytes((ushort)42);
            buffer[7] = bytes[0];
            settings.GetSettings().CopyTo(buffer, 8);
            lock (this.sendMessageLock)
            {
                bool unitSelected = this.SetMobileIdCommand(unit.SerialNumber, unit.NetworkId);
                ComPortMessage message = null;
                for (int i = 0; unitSelected && i < 3; i++)
                {
                    this.SetUnitMessageSent(unit, "Set Log Settings");
                    message = this.SendMessageWaitForResponse(buffer);
                    if (message != null && message is MobileComPortMessage && message.MessageName == MOBILE_ACKNOWLEDGE_SETTING_LOG_SETTINGS)
                    {
                        unit.LastResponseDate = DateTime.Now;
                        rtnValue = Constants.CLIENT_RESPONSE_OK;
                        queueMessage = false;
                        break;
                    }
                }
                if (queueMessage)
                {
                    MessageQueueController.Current.QueueMobileMessage(unit.SerialNumber, settings);
                    rtnValue = Constants.CLIENT_RESPONSE_QUEUED;
                }
            }
            return rtnValue;
        }

        /// <summary>
        /// Switching the modem's destination takes a command-mode round trip, so it is skipped when
        /// the same unit and network are already selected. The ids are sent in hex; for example,
        /// serial 255 and network 16 give "ATDT FF, HP 10, CN\r". Returns true when the unit is
        /// selected, already or now.
        /// </summary>
        private bool SetMobileIdCommand(int mobileId, int networkId)
        {
            // Starts true when this unit and network are already selected, and the select below is
            // skipped.
            bool rtnValue = mobileId == this.lastMobileIdSet && networkId == this.lastNetworkIdSet;
            lock (this.sendMessageLock)
            {
                if (mobileId != this.lastMobileIdSet || networkId != this.lastNetworkIdSet)
                {
                    if (this.SendCommandMessage())
                    {
                        var response = SendMessageWaitForResponse(String.Format("ATDT {0}, HP {1}, CN\r", mobileId.ToString("X"), networkId.ToString("X")));
                        // On a refused select the modem is taken back out of command mode and the
                        // cached ids keep their old values, so the next call tries again.
                        if (response != null && response.MessageType == ComPortMessage.ComMessageType.Command && response.MessageName == COMMAND_RESPONSE_OK)
                        {
                            rtnValue = true;
                            this.lastNetworkIdSet = networkId;
                            this.lastMobileIdSet = mobileId;
                        }
                        else
                        {
                            this.SendExitCommandMode();
                        }
                    }
                }
            }
            return rtnValue;
        }

        /// <summary>
        /// Waits 5 seconds for a reply. Any mobile reply is returned, so the caller checks for the
        /// acknowledgement name.
        /// </summary>
        private MobileComPortMessage SendHelloMessage()
        {
            byte[] buffer = new byte[8];
            this.GetBytes("~~BHO").CopyTo(buffer, 0);
            ComPortMessage message = this.SendMessageWaitForResponse(buffer, 5000);
            if (message != null && message is MobileComPortMessage)
            {
                return (MobileComPortMessage)message;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 when no command reply comes. A reply that isn't hex makes Int16.Parse throw
        /// out of here and out of PingUnit.
        /// </summary>
        private short GetSignalStrength()
        {
            short ss = 0;
            var response = SendMessageWaitForResponse("ATRS, CN\r", 5000);
            if (response != null && response.MessageType == ComPortMessage.ComMessageType.Command)
            {

                // The modem answers with a hex value ending in "\r", which the read trims, maybe
                // followed by more lines. For example, "2A\r" gives 42.
                ss = Int16.Parse(response.MessageName.Split('\r')[0], NumberStyles.HexNumber);
            }
            return ss;
        }

        /// <summary>
        /// Any open port is closed first, then the named one opens at 19200 baud, 8 data bits, no
        /// parity and one stop bit, with replies read by ReadFromComPort from the DataReceived
        /// event.
        /// </summary>
        private void OpenSerialPort(string portName)
        {
            this.CloseSerialPort();
            this.mainPort = new SerialPort(portName);
            this.mainPort.BaudRate = 19200;
            this.mainPort.DataBits = 8;
            this.mainPort.Parity = Parity.None;
            this.mainPort.StopBits = StopBits.One;
            this.mainPort.DataReceived += new SerialDataReceivedEventHandler(mainPort_DataReceived);
            this.mainPort.Open();
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono never raises DataReceived, so a thread of its own reads the open port.
                SerialPort port = this.mainPort;
                new Thread(() =>
                {
                    try
                    {
                        while (port.IsOpen && !this.shutDownRequest)
                        {
                            if (port.BytesToRead > 0) this.ReadFromComPort(); else Thread.Sleep(50);
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Raised on a thread the SerialPort supplies, not on the thread waiting for the reply.
        /// </summary>
        void mainPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            this.ReadFromComPort();
        }

        /// <summary>
        /// A port that is already closed or was never made is left alone.
        /// </summary>
        private void CloseSerialPort()
        {
            if (this.mainPort != null && this.mainPort.IsOpen)
            {
                this.mainPort.Close();
            }
        }

        /// <summary>
        /// Tries every port name in turn: open it, send "+++", and on an OK send the init settings
        /// and keep that port. A pass where no port answers sleeps 30 seconds and repeats until
        /// shutdown. Progress is written only when loops is a multiple of 100, the first pass
        /// included, so with 30-second sleeps one pass is logged every 50 minutes or more instead
        /// of every half minute.
        /// </summary>
        private void FindComPort()
        {
            this.currentComPort = String.Empty;

            int loops = 0;
            while (this.currentComPort == String.Empty && !this.shutDownRequest)
            {
                string[] ports = SerialPort.GetPortNames();
                if (loops % 100 == 0)
                {
                    this.WriteError(String.Concat(ports.Length, " Com Ports"));
                }
                foreach (string name in ports)
                {
                    try
                    {
                        if (loops % 100 == 0)
                        {
                            this.WriteError("Opening " + name);
                        }
                        // A port that throws while opening, such as one in use, is written on
                        // logged passes and the next name is tried.
                        this.OpenSerialPort(name);
                        if (loops % 100 == 0)
                        {
                            this.WriteError("Sending Command");
                        }
                        if (this.SendCommandMessage())
                        {
                            if (loops % 100 == 0)
                            {
                                this.WriteError("Got Command");
                            }
                            this.SendInitSettings();
                            this.currentComPort = name;
                            break;
                        }
                        else
                        {
                            if (loops % 100 == 0)
                            {
                                this.WriteError("No Command Response");
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        if (loops % 100 == 0)
                        {
                            this.WriteError(err);
                        }
                    }
                }
                if (this.currentComPort == String.Empty)
                {
                    if (loops % 100 == 0)
                    {
                        this.WriteError("Waiting 10 seconds...");
                    }
                    Thread.Sleep(30000);
                }
                loops++;
            }

        }

        /// <summary>
        /// True only on a trimmed "OK" reply within 5 seconds.
        /// </summary>
        private bool SendExitCommandMode()
        {
            bool rtnValue = false;
            var response = SendMessageWaitForResponse("ATCN\r", 5000);
            if (response != null && response.MessageType == ComPortMessage.ComMessageType.Command && response.MessageName == COMMAND_RESPONSE_OK)
            {
                rtnValue = true;
            }
            return rtnValue;
        }

        /// <summary>
        /// One command line that sets several modem parameters and ends with CN; true only on an
        /// "OK" reply.
        /// </summary>
        private bool SendInitSettings()
        {
            bool rtnValue = false;
            var response = SendMessageWaitForResponse("ATBT 2, AT 3, RR10, RN 5, WR, CN\r", 5000);
            if (response != null && response.MessageType == ComPortMessage.ComMessageType.Command && response.MessageName == COMMAND_RESPONSE_OK)
            {
                rtnValue = true;
            }
            return rtnValue;
        }

        /// <summary>
        /// "+++" goes without a carriage return; a trimmed "OK" within 5 seconds means the modem
        /// answered in command mode, and FindComPort uses this as its test that a port has the
        /// modem.
        /// </summary>
        private bool SendCommandMessage()
        {
            bool rtnValue = false;
            var response = SendMessageWaitForResponse("+++", 5000);
            if (response != null && response.MessageType == ComPortMessage.ComMessageType.Command && response.MessageName == COMMAND_RESPONSE_OK)
            {
                rtnValue = true;
            }
            return rtnValue;
        }

        /// <summary>
        /// These overloads turn strings into UTF-8 bytes and default the wait to 10 seconds.
        /// </summary>
        private ComPortMessage SendMessageWaitForResponse(string message)
        {
            return this.SendMessageWaitForResponse(GetBytes(message));
        }

        private ComPortMessage SendMessageWaitForResponse(string message, int waitTimeout)
        {
            return this.SendMessageWaitForResponse(GetBytes(message), waitTimeout);
        }

        private ComPortMessage SendMessageWaitForResponse(byte[] message)
        {
            return this.SendMessageWaitForResponse(message, 10000);
        }

        /// <summary>
        /// Clears currentMessage, writes the bytes and waits up to waitTime ms for
        /// ReadFromComPort's pulse, then returns currentMessage: null when nothing came in time, a
        /// None message for a blank read. waitingForMessage is held from before the write, and the
        /// reader takes the same lock to pulse, so it can't pulse before Monitor.Wait has begun. A
        /// closed port sends the call through FindComPort first.
        /// </summary>
        private ComPortMessage SendMessageWaitForResponse(byte[] message, int waitTime)
        {
            try
            {
                if (!this.mainPort.IsOpen)
                {
                    this.FindComPort();
                }
                lock (this.waitingForMessage)
                {
                    this.currentMessage = null;
                    this.mainPort.Write(message, 0, message.Length);
                    Monitor.Wait(this.waitingForMessage, waitTime);
                    return this.currentMessage;
                }
            }
            catch (Exception err)
            {
                this.WriteError(err);
                // For this one message text the port is closed, so the next call goes through
                // FindComPort again.
                if (err.Message == "Access to the port is denied.")
                {
                    this.mainPort.Close();
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on the serial port's event thread. The 500 ms pause lets the rest of a reply arrive
        /// so it can be read in one call; at most 4,000 bytes are read at a time.
        /// </summary>
        private void ReadFromComPort()
        {
            UTF8Encoding encoding = new UTF8Encoding();
            try
            {
                System.Threading.Thread.Sleep(500);
                byte[] bytes = new byte[4000];
                int bytesRead = this.mainPort.Read(bytes, 0, Math.Min(this.mainPort.BytesToRead, bytes.Length));
                string inputString = encoding.GetString(bytes, 0, bytesRead);
                if (!String.IsNullOrWhiteSpace(inputString))
                {
                    inputString = inputString.Trim();
                    // A mobile frame is "~~", a three-letter name at bytes 2 to 4, a two-byte id
                    // at 5 and 6 and a one-byte payload length at 7, then the payload. On a
                    // little-endian machine "~~MAH" with bytes 0x65 0x00 and length 0 gives name
                    // MAH, id 101 and an empty payload. The length byte allows 0 to 255.
                    if (inputString.StartsWith("~~"))
                    {
                        this.currentMessage = new MobileComPortMessage();
                        this.currentMessage.MessageType = ComPortMessage.ComMessageType.Mobile;
                        this.currentMessage.MessageName = encoding.GetString(bytes, 2, 3);
                        byte[] mobileIdBytes = new byte[2];
                        mobileIdBytes[0] = bytes[5];
                        mobileIdBytes[1] = bytes[6];
                        ((MobileComPortMessage)this.currentMessage).MobileId = BitConverter.ToUInt16(mobileIdBytes, 0);
                        mobileIdBytes[0] = bytes[7];
                        mobileIdBytes[1] = 0;
                        Int16 payLoadSize = BitConverter.ToInt16(mobileIdBytes, 0);
                        this.currentMessage.Payload = new byte[payLoadSize];
                        Array.Copy(bytes, 8, this.currentMessage.Payload, 0, payLoadSize);

                    }
                    else
                    {
                        // Anything else is a command-mode reply kept as its whole trimmed text, so
                        // "OK\r" becomes "OK".
                        this.currentMessage = new ComPortMessage();
                        this.currentMessage.MessageType = ComPortMessage.ComMessageType.Command;
                        this.currentMessage.MessageName = inputString;
                    }
                }
                else
                {
                    // A blank read still wakes the waiter, which gets a None message and treats it
                    // like silence.
                    this.currentMessage = new ComPortMessage();
                    this.currentMessage.MessageType = ComPortMessage.ComMessageType.None;
                }
                // Pulse needs the lock; taking it also waits until the sender is inside
                // Monitor.Wait.
                lock (this.waitingForMessage)
                {
                    Monitor.Pulse(this.waitingForMessage);
                }
            }
            catch (TimeoutException)
            {
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception err)
            {
                // e.g. the port was closed: an error here would end the service
                this.WriteError(err);
            }
        }

        /// <summary>
        /// UTF-8 gives one byte per ASCII character, so "~~BRL" is 5 bytes.
        /// </summary>
        private byte[] GetBytes(string text)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(text);
        }

        /// <summary>
        /// Body: the status-changed type, the unit's serial as a 4-byte int and a 2-byte short, 1
        /// for in range and 0 for out of range, all in machine byte order. The result is the
        /// server's answer from SendServerMessage.
        /// </summary>
        private bool SendServerVehicleStatusChange(bool newStatus, int vehicleMobileId)
        {
            short shortStatus = 0;
            if (newStatus)
                shortStatus = 1;
            List<byte> message = new List<byte>();
            //Master Message Type 1
            message.AddRange(BitConverter.GetBytes(Constants.MESSAGE_TYPE_VEHICLE_STATUS_CHANGED));
            //Mobile Unit Id
            message.AddRange(BitConverter.GetBytes(vehicleMobileId));
            //Status
            message.AddRange(BitConverter.GetBytes(shortStatus));
            WriteDebugMessage("Send Server Vehicle Status Change: " + vehicleMobileId + " : " + newStatus);
            return this.SendServerMessage(message.ToArray());

        }

        /// <summary>
        /// Same layout as the status change, with the strength as a 2-byte short where the status
        /// goes.
        /// </summary>
        private bool SendServerVehicleSignalStrength(int vehicleMobileId, short signalStrength)
        {
            List<byte> message = new List<byte>();
            //Master Message Type 3
            message.AddRange(BitConverter.GetBytes(Constants.MESSAGE_TYPE_VEHICLE_SIGNAL_STRENGTH));
            //Mobile Unit Id
            message.AddRange(BitConverter.GetBytes(vehicleMobileId));
            //Signal Strength
            message.AddRange(BitConverter.GetBytes(signalStrength));
            WriteDebugMessage("Send Server Vehicle Signal Strength: " + vehicleMobileId + " : " + signalStrength);
            return this.SendServerMessage(message.ToArray());
        }

        /// <summary>
        /// The type and the 4-byte serial, then the saved log file's bytes unchanged.
        /// </summary>
        private bool SendServerVehicleLog(int vehicleMobileId, byte[] log)
        {
            List<byte> message = new List<byte>();
            //Master Message Type 2
            message.AddRange(BitConverter.GetBytes(Constants.MESSAGE_TYPE_VEHICLE_LOGS));
            //Mobile Unit Id
            message.AddRange(BitConverter.GetBytes(vehicleMobileId));
            //Log Bytes
            message.AddRange(log);
            WriteDebugMessage("Send Server Vehicle Log: " + vehicleMobileId);
            return this.SendServerMessage(message.ToArray());
        }

        /// <summary>
        /// The type and the 4-byte serial only, sent after a queued settings write is acknowledged.
        /// </summary>
        private bool SendServerVehicleSettingsConfirm(int vehicleMobileId)
        {
            List<byte> message = new List<byte>();
            //Master Message Type 5
            message.AddRange(BitConverter.GetBytes(Constants.MESSAGE_TYPE_VEHICLE_SETTINGS_CHANGE_CONFIRM));
            //Mobile Unit Id
            message.AddRange(BitConverter.GetBytes(vehicleMobileId));
            WriteDebugMessage("Send Server Settings Change Confirm: " + vehicleMobileId);
            return this.SendServerMessage(message.ToArray());
        }

        /// <summary>
        /// Opens one TCP connection per message to port 22. The frame is a four-byte length, then
        /// the header from ServerListenController, then the body. Returns true only when the server
        /// answers with the int 1; a connection error is written and gives false.
        /// </summary>
        private bool SendServerMessage(byte[] message)
        {
            bool rtnValue = false;
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(ClientInfoController.Current.ServerUrl, Constants.PASSIVE_UNIT_UP_DATA_LISTENER_PORT_22);
                    WriteDebugMessage("Connected to: " + ClientInfoController.Current.ServerUrl + Constants.PASSIVE_UNIT_UP_DATA_LISTENER_PORT_22);
                    using (var stream = client.GetStream())
                    {
                        List<byte> fullMessage = new List<byte>();
                        ServiceClientInfo info =  ClientInfoController.Current.GetClientInfo();
                        fullMessage.AddRange(ServerListenController.Current.GetServerMessageHeader(Convert.ToInt32(info.Id), info.SecretKey));
                        // The length prefix inserted next counts header and body but not itself:
                        // 30 bytes of both give a prefix of 30 and 34 bytes on the wire.
                        fullMessage.AddRange(message);
                        //Write the total length
                        fullMessage.InsertRange(0,BitConverter.GetBytes(fullMessage.Count));

                        WriteDebugMessage("Writing Bytes: " + fullMessage.Count);
                        byte[] sendBytes = fullMessage.ToArray();
                        stream.Write(sendBytes, 0, sendBytes.Length);
                        stream.Flush();
                        byte[] readBytes = new byte[4];
                        stream.Read(readBytes, 0, 4);
                        // The reply is read as a 4-byte int in machine byte order.
                        int responseInt = BitConverter.ToInt32(readBytes, 0);
                        stream.Close();
                        if (responseInt == 1)
                        {
                            rtnValue = true;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // the server can't be reached: false, so the caller tries again next round
                this.WriteError(err);
            }
            return rtnValue;
        }
        /// <summary>
        /// Appends a timestamp line and the text to error.txt beside the executable; a failed write
        /// is swallowed so logging never throws into the caller.
        /// </summary>
        private void WriteError(string message)
        {
            try
            {
                using (TextWriter writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "error.txt"), true))
                {
                    writer.WriteLine(DateTime.Now.ToString());
                    writer.WriteLine(message);
                    writer.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same file as the text overload, with the exception's message and stack trace after the
        /// timestamp.
        /// </summary>
        private void WriteError(Exception doh)
        {
            try
            {
                using (TextWriter writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "error.txt"), true))
                {
                    writer.WriteLine(DateTime.Now.ToString());
                    writer.WriteLine(doh.Message);
                    writer.WriteLine(doh.StackTrace);
                    writer.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Debug lines go to error.txt only while the client info is in debug mode.
        /// </summary>
        private void WriteDebugMessage(string text)
        {
            if (ClientInfoController.Current.IsDebugMode)
            {
                this.WriteError(text);
            }
        }
        #endregion

    }

}
