/*
 * Runs as a console agent that watches Windows logons and reports each user's IPv4 address, with
 * an MD5 hash of the lower-cased username, to every configured server. Two threads find logons:
 * one reacts to new Security event log entries with ID 4624, and the other polls `net session`
 * every five seconds. Both go through SendUname, which checks the lock-guarded sentMap so that a
 * pair already sent in the same clock minute is skipped. A third thread resends every remembered
 * pair each minute. A loopback listener makes a second instance exit, and the main loop watches a
 * stop file, clears sentMap and prunes old log files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NordazaLib;

namespace main
{
    class Program
    {
        private Config cfg;
        private log4net.ILog log;

        public Program()
        {
            // Library setup runs before Config.GetInstance and logger creation, so both see an
            // initialised environment.
            Lib.InitAll();

            cfg = Config.GetInstance();
            log = log4net.LogManager.GetLogger(typeof(Program));
        }


        /// <summary>
        /// Keys come from MakeSentKeyword and the value is always true, so only key presence
        /// matters. It is read and written by the event-log, net-session, refresh and main threads
        /// under syncLock.
        /// </summary>
        private Dictionary<String, bool> sentMap = new Dictionary<string, bool>();
        private readonly object syncLock = new object();

        /// <summary>
        /// Binding the loopback port acts as a single-instance guard: if another process holds
        /// Global.MY_PORT, Start throws and the whole process exits with -1. Accepted connections
        /// are closed at once, because the listener only needs to occupy the port.
        /// </summary>
        private void StartMyServer()
        {
            try
            {
                TcpListener myServerSocket = new TcpListener(IPAddress.Loopback, Global.MY_PORT);
                myServerSocket.Start();
                while (true)
                {
                    TcpClient okClient = myServerSocket.AcceptTcpClient();
                    okClient.Close();
                }
            }
            catch (Exception)
            {
                log.Error("Program.StartMyServer, Couldn't start MyServer. There might be another instance running.");
                Environment.Exit(-1);
            }
        }

        private string MakeSentKeyword(String ip, String uname)
        {
            return String.Format("{0},{1},{2}", ip, uname, DateTime.Now.ToString("yyyyMMddHHmm"));
        }

        private bool IsRecentlySent(String ip, String uname)
        {
            lock (syncLock)
            {
                return sentMap.ContainsKey(MakeSentKeyword(ip, uname));
            }
        }

        private void AddSentMap(String ip, String uname)
        {
            lock (syncLock)
            {
                sentMap[MakeSentKeyword(ip, uname)] = true;
            }
        }

        /// <summary>
        /// Sends the same line to each server in cfg.GetServerArr() with a 2000 timeout, whether or
        /// not it was sent before. The hash uses the lower-cased name, so "User1" and "user1"
        /// produce the same message.
        /// </summary>
        private void _SendUname(String ip, String uname)
        {
            String hash = Lib.MD5Hash(uname.ToLower());
            String[] serverList = cfg.GetServerArr();
            foreach(String server in serverList)
            {
                String message = String.Format("/LHU {0} {1}", ip, hash);
                log.Debug("Program._SendUname, " + message);
                Lib.SockPrintLine(server, Global.LOGIN_PORT, message, 2000);
            }
        }

        /// <summary>
        /// The check and the later AddSentMap use separate locks, so two threads reporting the same
        /// pair at once can both send it. The pair is recorded only after _SendUname returns.
        /// </summary>
        private void SendUname(String ip, String uname)
        {
            if(IsRecentlySent(ip, uname) == true)
            {
                log.DebugFormat("Program.SendUname, Already sent, uname = {0}.", uname);
                return;
            }
            _SendUname(ip, uname);
            AddSentMap(ip, uname);
        }

        /// <summary>
        /// Splits the event text into lines and keeps a "key: value" pair for each line that has a
        /// colon. Only the text between the first and second colon becomes the value. When a later
        /// line repeats a key, it overwrites the earlier one, so the last "Account Name" in the
        /// message wins.
        /// </summary>
        private static StringDictionary ParseEventLogMessage(string text)
        {
            StringDictionary dict = new StringDictionary();
            string[] lines = text.Split(new char[] { '\n' });
            foreach (string line in lines)
            {
                String trimedLine = line.Trim();
                if (trimedLine.Contains(":"))
                {
                    string[] parts = trimedLine.Split(new char[] { ':' });
                    dict[parts[0].Trim()] = parts[1].Trim();
                }
            }
            return dict;
        }

        /// <summary>
        /// Event ID 4624 is the Security log's successful-logon event. Machine accounts, whose
        /// names end in "$", and entries whose address is not IPv4 are ignored. The monitor object
        /// is not stored anywhere, so the endless sleep loop below is what keeps this thread
        /// running.
        /// </summary>
        private void ReadEventLog()
        {
            try
            {
                new EventLogMonitor("Security", entry => {
                    if (entry.InstanceId == 4624)
                    {
                        StringDictionary dict = ParseEventLogMessage(entry.Message);
                        String username = dict["Account Name"];
                        String ip = dict["Source Network Address"];
                        if (username.EndsWith("$") == false && Lib.IsValidIPv4(ip) == true)
                        {
                            log.InfoFormat("Program.ReadEventLog, A user detected, username = {0}, ip = {1}.", username, ip);
                            // This check is case-sensitive and applies only when cfg.excludeAdmin
                            // is set.
                            if (cfg.excludeAdmin == true && username == "Administrator")
                            {
                                log.Info("Program.ReadEventLog, We exclude admin.");
                                return;
                            }
                            SendUname(ip, username);
                        }
                    }
                });
            }
            catch(Exception ex)
            {
                log.Error("Program.ReadEventLog, Couldn't read event log, " + ex.Message);
                Environment.Exit(-1);
            }
            while (true)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs `net session` through cmd.exe and returns its output as trimmed lines joined by
        /// "\n", with outer whitespace removed. Reading all of stdout before WaitForExit stops a
        /// full output pipe from blocking the child process.
        /// </summary>
        private String RunNetSession()
        {
            StringBuilder sb = new StringBuilder();

            using (Process process = new Process())
            {
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.Arguments = "/c net session";
                process.StartInfo.FileName = @"C:\Windows\System32\cmd.exe";
                process.Start();
                String line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    sb.Append(line.Trim()).Append("\n");
                }
                process.WaitForExit();
                return sb.ToString().Trim();
            }
        }

        /// <summary>
        /// Returns the first IPv4 address that DNS gives for the name. If there is none, or the
        /// lookup throws, the input is returned unchanged, so callers must check the result again.
        /// </summary>
        private String HostnameToIp(string hostname)
        {
            try
            {
                IPAddress[] ips = Dns.GetHostAddresses(hostname);
                foreach (IPAddress ip in ips)
                {
                    String ipStr = ip.ToString();
                    if (Lib.IsValidIPv4(ipStr))
                    {
                        return ipStr;
                    }
                }
                return hostname;
            }
            catch (Exception)
            {
            }
            return hostname;
        }

        private void ReadNetSession()
        {
            while (true)
            {
                String result = RunNetSession();
                String[] lines = result.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    String trimedLine = line.Trim();
                    if (trimedLine.Contains("session"))
                    {
                        continue;
                    }
                    String[] tokens = Regex.Split(trimedLine, @"\s+");
                    if (tokens.Length < 2)
                    {
                        continue;
                    }
                    String ip = tokens[0].Trim();
                    String uname = tokens[1].Trim().ToLower();
                    if (ip.StartsWith(@"\") == false || uname.EndsWith("$") == true)
                    {
                        continue;
                    }
                    // Turning backslashes into spaces and then trimming strips the leading "\\"
                    // from the address token.
                    ip = ip.Replace('\\', ' ').Trim();
                    if (String.IsNullOrEmpty(ip))
                    {
                        continue;
                    }
                    if (ip.Contains(":"))
                    {
                        log.InfoFormat("Program.ReadNetSession, IPv6 bypass for {0}.", ip);
                    }
                    // The IPv6 and invalid-address checks only log; the loop goes on and reaches
                    // SendUname with the address as it stands.
                    if (Lib.IsValidIPv4(ip) == false)
                    {
                        ip = HostnameToIp(ip);
                    }
                    if (Lib.IsValidIPv4(ip) == false)
                    {
                        log.InfoFormat("Program.ReadNetSession, Not a valid IP address, {0}.", ip);
                    }
                    // Unlike the event-log path, this exclusion does not consult cfg.excludeAdmin.
                    if (uname.ToLower() == "administrator")
                    {
                        log.InfoFormat("EventMon.readEvent, We exclude administrator, {0}.", ip);
                        continue;
                    }

                    if (IsRecentlySent(ip, uname) == true)
                    {
                        log.DebugFormat("Program.ReadNetSession, Found by 'net session', but already sent, {0} - {1}.", ip, uname);
                        continue;
                    }

                    log.InfoFormat("Program.ReadNetSession, Found by 'net session', {0} - {1}.", ip, uname);
                    SendUname(ip, uname);
                }

                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Copies the keys under the lock so that RefreshSession can iterate while other threads
        /// change sentMap.
        /// </summary>
        private List<String> copySentMapKeys()
        {
            List<String> list = new List<String>();
            lock (syncLock)
            {
                foreach (String key in sentMap.Keys)
                {
                    list.Add(key);
                }
            }
            return list;
        }

        /// <summary>
        /// Every 60 seconds, resends each remembered pair through _SendUname, which bypasses the
        /// sentMap check. The 10 ms pause spaces out the sends.
        /// </summary>
        private void RefreshSession()
        {
            while (true)
            {
                Thread.Sleep(60000);
                foreach (String key in copySentMapKeys())
                {
                    String[] tokens = key.Split(new char[] { ',' });
                    String ip = tokens[0];
                    String uname = tokens[1];

                    log.DebugFormat("Program.RefreshSession, ip = {0}, uname = {1}.", ip, uname);
                    _SendUname(ip, uname);
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Log files whose names, after removing LOG_FILENAME plus "-", sort below the date ten
        /// days ago in yyyy-MM-dd form are deleted. The comparison is by string, so it depends on
        /// the dated suffix matching that format.
        /// </summary>
        private void deleteOldLogFiles()
        {
            String fromDate = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd");

            String[] files = Directory.GetFiles(NxPath.LOG_PATH);
            foreach(String path in files)
            {
                if(path.Contains("-") == true)
                {
                    if(path.Replace(NxPath.LOG_FILENAME + "-", "").CompareTo(fromDate) < 0)
                    {
                        log.InfoFormat("Program.deleteOldLogFiles, Deleting file, {0}.", path);
                        File.Delete(path);
                    }
                }
            }
        }

        /// <summary>
        /// After the banner, any leftover stop file is removed so that it does not shut the agent
        /// down at once. The four worker threads are non-background threads, so the process ends
        /// only through Environment.Exit.
        /// </summary>
        private void _main()
        {
            //
            // Check if configuration is valid
            // 
            if (!cfg.IsValid())
            {
                log.Error("Program._main, Invalid config value!");
                Environment.Exit(-1);
            }

            //
            // Display version
            //

            Console.WriteLine("*********************************************************************");
            Console.WriteLine("{0}", Global.NAME_VERSION);
            Console.WriteLine("  Company : {0}", Global.NX_COMPANY);
            Console.WriteLine("  Homepage : {0}", Global.NX_HOMEPAGE);
            Console.WriteLine("  Email : {0}", Global.NX_EMAIL);
            Console.WriteLine("*********************************************************************");


            log.InfoFormat("Program._main, Starting {0}.", Global.NAME_VERSION);

            if (File.Exists(NxPath.STOP_FILE) == true)
            {
                log.Info("Program._main, Stop file found at startup. We delete the file.");
                File.Delete(NxPath.STOP_FILE);
            }

            deleteOldLogFiles();

            Thread thStartMyServer = new Thread(new ThreadStart(StartMyServer));
            thStartMyServer.Start();
            log.InfoFormat("Program._main, MyServer started. Port = {0}.", Global.MY_PORT);


            Thread thReadEventLog = new Thread(new ThreadStart(ReadEventLog));
            thReadEventLog.Start();
            log.InfoFormat("Program._main, ReadEventLog started.");

            Thread thReadNetSession = new Thread(new ThreadStart(ReadNetSession));
            thReadNetSession.Start();
            log.InfoFormat("Program._main, ReadNetSession started.");

            Thread thRefreshSession = new Thread(new ThreadStart(RefreshSession));
            thRefreshSession.Start();
            log.InfoFormat("Program._main, RefreshSession started.");

            log.Info(cfg.ToString());

            // The loop ticks about once per second. counter makes log pruning run about every 61
            // ticks, and yyyyMMdd tracks the current day.
            int counter = 0;
            String yyyyMMdd = DateTime.Now.ToString("yyyyMMdd");
            while (true)
            {
                Thread.Sleep(1000);
                if (File.Exists(NxPath.STOP_FILE) == true)
                {
                    log.Info("Program._main, Stop file found. We are closing.");
                    File.Delete(NxPath.STOP_FILE);
                    Environment.Exit(-1);
                }
                String currYyyyMMdd = DateTime.Now.ToString("yyyyMMdd");
                // At a calendar-day change all remembered pairs are dropped, which also stops
                // RefreshSession from resending them.
                if(yyyyMMdd != currYyyyMMdd)
                {
                    log.Info("Program._main, Clear out sentMap. - " + currYyyyMMdd);
                    lock (syncLock)
                    {
                        sentMap.Clear();
                    }
                    yyyyMMdd = currYyyyMMdd;
                }

                // A size cap of 100000 entries bounds memory if many pairs arrive within a day.
                if(sentMap.Count > 100000)
                {
                    log.Info("Program._main, Clear out sentMap by its size. - " + sentMap.Count);
                    lock (syncLock)
                    {
                        sentMap.Clear();
                    }
                }

                if (counter > 60)
                {
                    deleteOldLogFiles();
                    counter = 0;
                }
                counter++;
            }
        }

        public void startMain()
        {
            _main();
        }

        /// <summary>
        /// The constructor initialises the library, config and logger before startMain enters the
        /// loop, which never returns.
        /// </summary>
        static void Main(string[] args)
        {
            Program program = new Program();
            program.startMain();
        }

        // http://blogs.msdn.com/b/csharpfaq/archive/2009/06/05/how-to-read-windows event-logs-programmatically.aspx
        private class EventLogMonitor
        {
            /// <summary>
            /// Called with each newly written entry. If it is null when an entry arrives,
            /// OnEntryWritten throws.
            /// </summary>
            public Action<EventLogEntry> HandleWrite { get; set; }

            private readonly EventLog eventLog;

            /// <summary>
            /// Setting EnableRaisingEvents makes EventLog raise EntryWritten for new entries in
            /// logName, which are then forwarded to HandleWrite.
            /// </summary>
            public EventLogMonitor(string logName, Action<EventLogEntry> handleWrite = null)
            {
                if (logName == null)
                    throw new ArgumentNullException("logName");
                if (handleWrite != null)
                    this.HandleWrite = handleWrite;

                eventLog = new EventLog(logName)
                {
                    EnableRaisingEvents = true,
                };

                eventLog.EntryWritten += this.OnEntryWritten;
            }

            private void OnEntryWritten(object source, EntryWrittenEventArgs e)
            {
                if (HandleWrite == null)
                    throw new InvalidOperationException("Event log entry has been written but HandleWrite has not been defined.");

                this.HandleWrite(e.Entry);
            }
        }

    }
}
