/*
 * Runs a background thread that, once a day, copies a local Jet database of per-vehicle history
 * tables and trims the copy to rows not yet confirmed as uploaded. It then compacts the copy,
 * sends it over TCP and, on success, marks the sent rows as verified in the source file.
 * StartArchiveCheck and Stop share threadLock and the stopping flag with ArchiveThreadStart, which
 * sleeps on that lock until the next run time or a pulse. Each pass reopens the database path from
 * ClientInfoController at every step. A plain text file beside the executable records which
 * vehicle tables already carry the two flag columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Data.OleDb;
using System.Diagnostics;
using ZenleRa.Windows.Service.Common.Controllers;
using ZenleRa.Windows.Service.Model;

namespace ZenleRa.Windows.Service.Controllers
{
    public class ArchiveDatabaseController
    {
        /// <summary>
        /// Single shared instance, so every caller sees the same thread state and lock.
        /// </summary>
        public static ArchiveDatabaseController Current
        {
            get
            {
                return current;
            }
        }

        private ArchiveDatabaseController()
        {
        }

        /// <summary>
        /// The runtime runs a static constructor once, before first use of the type, so current is
        /// set exactly once.
        /// </summary>
        static ArchiveDatabaseController()
        {
            current = new ArchiveDatabaseController();
        }

        /// <summary>
        /// Starts the archive thread at most once. The unlocked check skips the lock on repeat
        /// calls, and the second check under threadLock stops two concurrent callers from both
        /// creating a thread. isThreadRunning is never cleared in this class, so a call after Stop
        /// starts nothing.
        /// </summary>
        public void StartArchiveCheck()
        {
            if (!this.isThreadRunning)
            {
                lock (threadLock)
                {
                    if (!this.isThreadRunning)
                    {
                        this.archiveThread = new Thread(new ThreadStart(this.ArchiveThreadStart));
                        this.archiveThread.Start();
                        this.isThreadRunning = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sets stopping and wakes the thread if it is waiting; a call before StartArchiveCheck
        /// does nothing. Both happen under threadLock, so the thread either sees stopping before it
        /// waits or is already waiting and receives the pulse.
        /// </summary>
        public void Stop()
        {
            if (this.isThreadRunning)
            {
                lock (threadLock)
                {
                    if (this.isThreadRunning)
                    {
                        this.stopping = true;
                        Monitor.Pulse(threadLock);
                    }
                }
            }
        }

        /// <summary>
        /// Thread body: waits until the first run time, then repeatedly runs CheckForArchive and
        /// waits again until stopping is set.
        /// </summary>
        private void ArchiveThreadStart()
        {
            bool looping = true;
            var clientInfo = ClientInfoController.Current.GetClientInfo();

            // Next run is 01:00 on the following calendar day plus ten minutes per client id, with
            // seconds kept. At 14:35 with id 3: adding 11 hours gives 01:35, minus 35 minutes
            // gives 01:00, plus 30 minutes gives 01:30. At 00:20 the added 25 hours still lands on
            // 01:20 the next day.
            DateTime archiveTime = DateTime.Now.AddHours(24 - (DateTime.Now.Hour - 1)).AddMinutes(-DateTime.Now.Minute).AddMinutes(Convert.ToInt32(clientInfo.Id) * 10);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(threadLock, ref lockTaken);
                // Reading stopping while holding the lock means a Stop issued earlier gives a zero
                // wait instead of a missed pulse; otherwise Wait returns at the run time or on
                // Stop's pulse.
                Monitor.Wait(threadLock, this.stopping ? TimeSpan.Zero : archiveTime - DateTime.Now);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(threadLock);
                }
            }

            while (looping && !this.stopping)
            {
                try
                {
                    CheckForArchive();
                }
                catch (ThreadAbortException)
                {
                    looping = false;
                }
                catch (Exception)
                {
                    //# Nothing to do	
                }
                finally
                {
                    // Recomputed from the current time after each pass, so the next run is again
                    // 01:00 the following day plus the id offset, however long the pass took.
                    archiveTime = DateTime.Now.AddHours(24 - (DateTime.Now.Hour - 1)).AddMinutes(-DateTime.Now.Minute).AddMinutes(Convert.ToInt32(clientInfo.Id) * 10);
                    lockTaken = false;
                    try
                    {
                        Monitor.Enter(threadLock, ref lockTaken);
                        Monitor.Wait(threadLock, this.stopping ? TimeSpan.Zero : archiveTime - DateTime.Now);
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(threadLock);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does the same registration as the start of CheckForArchive. Vehicles from [All Vehicles]
        /// that are missing from knownVehicles.txt get their flag columns, and the file is
        /// rewritten. Nothing is copied or uploaded, and every error is swallowed.
        /// </summary>
        public void CheckIsUpdatedField()
        {
            try
            {
                var clientInfo = ClientInfoController.Current.GetClientInfo();

                if (File.Exists(clientInfo.ArchiveFileLocation))
                {
                    var knownVehicles = GetKnownVehicles();
                    var vehicles = GetVehicleIds(clientInfo.ArchiveFileLocation);
                    var newVehicles = new List<int>();
                    foreach (var vehicleId in vehicles)
                    {
                        if (!knownVehicles.Contains(vehicleId))
                        {
                            AddIsUpdatedField(vehicleId);
                            newVehicles.Add(vehicleId);
                        }
                    }

                    knownVehicles.AddRange(newVehicles);

                    WriteKnownVehicles(knownVehicles);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// One archive pass. It does nothing if the configured database file is absent; any
        /// exception is appended to error.txt and the pass stops at the failing step.
        /// </summary>
        private void CheckForArchive()
        {
            try
            {
                var clientInfo = ClientInfoController.Current.GetClientInfo();

                if (File.Exists(clientInfo.ArchiveFileLocation))
                {
                    var knownVehicles = GetKnownVehicles();

                    // The copy sits in the executable's folder under the source file's name and is
                    // overwritten by each pass.
                    var newArchiveFileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + Path.GetFileName(clientInfo.ArchiveFileLocation);

                    var vehicles = GetVehicleIds(clientInfo.ArchiveFileLocation);

                    var newVehicles = new List<int>();
                    foreach (var vehicleId in vehicles)
                    {
                        // A newly seen vehicle gets both flags set to 1 on all existing rows, so
                        // its older history counts as uploaded and verified and is trimmed from
                        // the copy below.
                        if (!knownVehicles.Contains(vehicleId))
                        {
                            AddIsUpdatedField(vehicleId);
                            newVehicles.Add(vehicleId);
                        }
                    }

                    knownVehicles.AddRange(newVehicles);

                    // The list is saved before flagging and copying, so a later failure in this
                    // pass does not repeat column creation next time.
                    WriteKnownVehicles(knownVehicles);

                    // rows are marked before the copy, so every marked row is in it
                    foreach (var vehicleId in vehicles)
                    {
                        UpdateIsUpdated(vehicleId);
                    }

                    File.Copy(clientInfo.ArchiveFileLocation, newArchiveFileName, true);

                    var fi = new FileInfo(newArchiveFileName);
                    // Clears the Archive attribute on the copy only; the source file keeps its
                    // attributes.
                    fi.Attributes = fi.Attributes & ~FileAttributes.Archive;
                    
                    // Table drops and row deletions act on the copy, never on the source.
                    DeleteTables(newArchiveFileName);

						foreach (var vehicleId in vehicles)
						{
							// Removes rows verified in earlier passes, leaving only rows not yet
							// confirmed. A row flagged in a pass whose upload failed stays
							// unverified and is sent again in the next pass.
							DeleteVehicleHistoryRecords(newArchiveFileName, vehicleId);
						}

					// Failures during compaction are swallowed, and the uncompacted copy is
					// uploaded instead.
					CompactAccessDB(newArchiveFileName);

                    var uploadResult = UploadDatabase(newArchiveFileName, Convert.ToInt32(clientInfo.Id), clientInfo.SecretKey);

                    // Only a reply of 1 counts as success; any other value leaves the source rows
                    // unverified.
                    if (uploadResult == 1)
                    {
                        foreach (var vehicleId in vehicles)
                        {
                            UpdateUploadVerified(vehicleId);
                        }
                    }

                    // Skipped if an earlier step throws; the next pass then overwrites the
                    // leftover copy.
                    File.Delete(newArchiveFileName);
                }
            }
            catch (Exception ex)
            {
                WriteError(ex.Message + " -- " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Works on the source file, not the copy: every row flagged IsUploaded in this vehicle's
        /// table becomes IsUploadVerified. It does nothing if the file is gone.
        /// </summary>
        private void UpdateUploadVerified(int vehicleId)
        {
            var clientInfo = ClientInfoController.Current.GetClientInfo();
            if (File.Exists(clientInfo.ArchiveFileLocation))
            {
                string provider = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + clientInfo.ArchiveFileLocation;
                using (var sqlConn = new OleDbConnection(provider))
                {
                    sqlConn.Open();
                    using (var cmd = new OleDbCommand("", sqlConn))
                    {
                        cmd.CommandText = string.Format("UPDATE {0} SET IsUploadVerified = 1 WHERE IsUploaded = 1", GetVehicleTableName(vehicleId));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Flags every row in the vehicle's table as uploaded, whether or not it was flagged
        /// before.
        /// </summary>
        private void UpdateIsUpdated(int vehicleId)
        {
            var clientInfo = ClientInfoController.Current.GetClientInfo();
            if (File.Exists(clientInfo.ArchiveFileLocation))
            {
                string provider = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + clientInfo.ArchiveFileLocation;
                using (var sqlConn = new OleDbConnection(provider))
                {
                    sqlConn.Open();
                    using (var cmd = new OleDbCommand("", sqlConn))
                    {
                        cmd.CommandText = string.Format("UPDATE {0} SET IsUploaded = 1", GetVehicleTableName(vehicleId));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Adds both flag columns and sets them to 1 on all rows. Each statement has its own empty
        /// catch, so an ALTER that fails because the column exists does not stop the updates after
        /// it.
        /// </summary>
        private void AddIsUpdatedField(int vehicleId)
        {
            var clientInfo = ClientInfoController.Current.GetClientInfo();
            if (File.Exists(clientInfo.ArchiveFileLocation))
            {
                string provider = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + clientInfo.ArchiveFileLocation;
                using (var sqlConn = new OleDbConnection(provider))
                {
                    sqlConn.Open();
                    using (var cmd = new OleDbCommand("", sqlConn))
                    {
                        cmd.CommandText = string.Format("ALTER Table {0} ADD IsUploaded BIT", GetVehicleTableName(vehicleId));
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch { }

                        cmd.CommandText = string.Format("ALTER Table {0} ADD IsUploadVerified BIT", GetVehicleTableName(vehicleId));
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch { }

                        cmd.CommandText = string.Format("UPDATE {0} SET IsUploaded = 1", GetVehicleTableName(vehicleId));
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch { }

                        cmd.CommandText = string.Format("UPDATE {0} SET IsUploadVerified = 1", GetVehicleTableName(vehicleId));
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces knownVehicles.txt beside the executable with one id per line, in list order.
        /// </summary>
        private void WriteKnownVehicles(List<int> vehicles)
        {
            var exeLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var knownVehicleFile = exeLocation + "\\knownVehicles.txt";
            using (TextWriter writer = new StreamWriter(knownVehicleFile, false))
            {
                foreach (var item in vehicles)
                {
                    writer.WriteLine(item.ToString());
                }
                writer.Close();
            }
        }

        /// <summary>
        /// A missing file gives an empty list. A blank or non-numeric line throws FormatException,
        /// which the caller's catch handles.
        /// </summary>
        private List<int> GetKnownVehicles()
        {
            var ret = new List<int>();
            var exeLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var knownVehicleFile = exeLocation + "\\knownVehicles.txt";
            if (File.Exists(knownVehicleFile))
            {
                foreach (var item in File.ReadLines(knownVehicleFile))
                {
                    ret.Add(Convert.ToInt32(item));
                }
            }

            return ret;
        }

        /// <summary>
        /// Runs jetcomp.exe from the executable's folder to write a compacted version to
        /// compacted.mdb, then copies that back over newFile.
        /// </summary>
        private void CompactAccessDB(string newFile)
        {
            //# Create New File Name
            try
            {
                var newCompactFile = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\compacted.mdb";
                Process p = new Process();
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.Arguments = string.Format("-src:\"{0}\" -dest:\"{1}\"", newFile, newCompactFile);
                p.StartInfo.FileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\jetcomp.exe";
                p.Start();
                // Waits at most 600000 ms, which is 10 minutes. The exit code is not read, so if
                // no compacted.mdb appears, the copy throws and the empty catch leaves newFile as
                // it was.
                if (p.WaitForExit(600000))
                {
                    File.Copy(newCompactFile, newFile, true);
                    File.Delete(newCompactFile);
                }
                else
                {
                    // On timeout the process is killed and newFile stays uncompacted.
                    p.Kill();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Called on the copy only; removes rows that both flags mark true.
        /// </summary>
        private void DeleteVehicleHistoryRecords(string filename, int vehicleId)
        {
            string provider = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + filename;
            var tableName = GetVehicleTableName(vehicleId);

            //# Open Connection
            using (OleDbConnection sqlConn = new OleDbConnection(provider))
            {
                sqlConn.Open();

                using (OleDbCommand cmd = new OleDbCommand(string.Format("DELETE FROM {0} WHERE IsUploaded = True AND IsUploadVerified = True", tableName), sqlConn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Names are the id padded to three digits plus _p: 7 gives 007_p and 42 gives 042_p, while
        /// 123 or 1234 are used unchanged.
        /// </summary>
        private string GetVehicleTableName(int vehicleId)
        {
            var tableName = "";

            if (vehicleId < 10)
            {
                tableName = "00" + vehicleId + "_p";
            }
            else if (vehicleId < 100)
            {
                tableName = "0" + vehicleId + "_p";
            }
            else
            {
                tableName = vehicleId + "_p";
            }

            return tableName;
        }

        /// <summary>
        /// Reads every row of a vehicle table in time order into ArchiveData, mapping Discrete1 to
        /// Discrete5 onto Sensor1 to Sensor5. A null in any column read makes Convert throw
        /// InvalidCastException.
        /// </summary>
        private List<ArchiveData> GetVehicleHistory(int vehicleId, string filename)
        {
            var ret = new List<ArchiveData>();

            string provider = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + filename;

            using (OleDbConnection sqlConn = new OleDbConnection(provider))
            {
                sqlConn.Open();

                using (OleDbCommand cmd = new OleDbCommand("SELECT Time,Discrete1,Discrete2,Discrete3,Discrete4,Discrete5,Reason " +
                                                               " FROM " + GetVehicleTableName(vehicleId) + " ORDER BY TIME", sqlConn))
                {
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        ArchiveData data = null;
                        while (reader.Read())
                        {
                            data = new ArchiveData();
                            data.Reason = Convert.ToInt32(reader["Reason"]);
                            data.Sensor1 = Convert.ToBoolean(reader["Discrete1"]);
                            data.Sensor2 = Convert.ToBoolean(reader["Discrete2"]);
                            data.Sensor3 = Convert.ToBoolean(reader["Discrete3"]);
                            data.Sensor4 = Convert.ToBoolean(reader["Discrete4"]);
                            data.Sensor5 = Convert.ToBoolean(reader["Discrete5"]);
                            data.Time = Convert.ToDateTime(reader["Time"]);
                            ret.Add(data);
                        }
                        reader.Close();
                    }
                }

                sqlConn.Close();
            }

            return ret;
        }

        private List<int> GetVehicleIds(string filename)
        {
            string provider = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + filename;

            List<int> ret = new List<int>();


            using (OleDbConnection sqlConn = new OleDbConnection(provider))
            {
                sqlConn.Open();
                // Brackets are needed because the table name contains a space; ids come in the
                // order the provider returns them.
                using (OleDbCommand cmd = new OleDbCommand("SELECT Id FROM [All Vehicles]", sqlConn))
                {
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ret.Add(Convert.ToInt32(reader["Id"]));
                        }
                        reader.Close();
                    }
                }
                sqlConn.Close();
            }
            return ret;
        }

        /// <summary>
        /// Drops six fixed tables from the copy in sequence. A missing table throws, skips the
        /// remaining drops and ends the pass before upload.
        /// </summary>
        private void DeleteTables(string filename)
        {
            string provider = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + filename;

            using (OleDbConnection sqlConn = new OleDbConnection(provider))
            {
                sqlConn.Open();

                using (OleDbCommand cmd = new OleDbCommand("DROP TABLE CompanyTable", sqlConn))
                {
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DROP TABLE PredefinedMessages";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DROP TABLE Stats";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DROP TABLE tblAddressSearch";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DROP TABLE UserObjects";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DROP TABLE ValidatorTable";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sends the file as one framed message and returns the 4-byte integer the server replies
        /// with.
        /// </summary>
        private int UploadDatabase(string fileName, int id, string secretKey)
        {
            var packetList = new List<byte>();
            var fileBytes = File.ReadAllBytes(fileName);

            // Body layout is a 4-byte id, a 2-byte secret length, the UTF-8 secret, then the file
            // bytes, all written by BitConverter in machine byte order.
            packetList.AddRange(BitConverter.GetBytes(id));
            var secretBytes = System.Text.Encoding.UTF8.GetBytes(secretKey);
            var secretLength = (short)secretBytes.Length;
            packetList.AddRange(BitConverter.GetBytes(secretLength));
            packetList.AddRange(secretBytes);
            packetList.AddRange(fileBytes);
            // The prefix counts the body only: a 5-byte secret and a 1000-byte file give 4 + 2 + 5
            // + 1000 = 1011, and 1015 bytes are sent.
            packetList.InsertRange(0, BitConverter.GetBytes(packetList.Count));

            using (var client = new System.Net.Sockets.TcpClient())
            {
                client.Connect("upload.example", 3300);
                var ns = client.GetStream();
                var bytes = packetList.ToArray();
                ns.Write(bytes, 0, bytes.Length);
                ns.Flush();

                var responseBytes = new byte[4];
                // A single Read fills the reply buffer; the caller compares the resulting integer
                // with 1.
                ns.Read(responseBytes, 0, 4);
                var response = BitConverter.ToInt32(responseBytes, 0);


                ns.Close();

                return response;
            }
        }

        private void WriteError(string message)
        {
            // Appends one line to error.txt beside the executable, creating the file if needed.
            using (TextWriter writer = new StreamWriter(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "error.txt"), true))
            {
                writer.WriteLine(message);
                writer.Close();
            }
        }

        private static ArchiveDatabaseController current;
        /// <summary>
        /// Set only by Stop and read by the thread before and after each wait.
        /// </summary>
        private bool stopping;
        private Thread archiveThread;
        private bool isThreadRunning;
        /// <summary>
        /// Guards start and stop, and is the monitor the thread waits on.
        /// </summary>
        private object threadLock = new object();
    }
}
