/*
 * Each test copies the built program into a fresh temp folder, runs it there and reads what it
 * sends from a listener opened before any start. Logon events come from the logon.sh stub, written
 * into an event log folder that MONO_EVENTLOG_TYPE points Mono's EventLog at. Received lines are
 * compared with "/LHU", the IP and the user name's MD5. Dispose kills any started process still
 * running, stops the listener and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NordazaLib;
using Xunit;

namespace nxmapper.Tests
{
    // Runs the built nxmapper.exe under Mono as run.sh does, each test in a folder of its own;
    // the listener on LOGIN_PORT stands for the NxFilter server. One class: the tests share ports.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A Guid gives each test its own folder. Dispose deletes it recursively.
        /// </summary>
        private readonly String dir = Path.Combine(Path.GetTempPath(), "nxmapper-" + Guid.NewGuid());
        private readonly String stubs;
        /// <summary>
        /// Start throws in the constructor if another process already holds this fixed port.
        /// </summary>
        private readonly TcpListener server = new TcpListener(IPAddress.Loopback, Global.LOGIN_PORT);
        private readonly List<Process> started = new List<Process>();

        public ProgramTests()
        {
            String bin = AppDomain.CurrentDomain.BaseDirectory;
            stubs = bin;
            // Walks up from the bin folder to the first ancestor that contains stubs.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }
            stubs = Path.Combine(stubs, "stubs");
            // On Unix "C:" isn't a root, so this creates nested folders inside dir.
            Directory.CreateDirectory(Path.Combine(dir, "C:/Windows/System32"));
            foreach (String name in new String[] { "nxmapper.exe", "nxmapper.exe.config", "NordazaLib.dll", "log4net.dll" })
            {
                File.Copy(Path.Combine(bin, name), Path.Combine(dir, name));
            }
            // On Unix a backslash is an ordinary file name character, so this makes one file
            // literally named with backslashes. The next line puts the same stub in the nested
            // folder, so both spellings of the path find it.
            File.Copy(Path.Combine(stubs, "cmd.sh"), Path.Combine(dir, @"C:\Windows\System32\cmd.exe"));
            File.Copy(Path.Combine(stubs, "cmd.sh"), Path.Combine(dir, "C:/Windows/System32/cmd.exe"));
            server.Start();
        }

        public void Dispose()
        {
            foreach (Process p in started)
            {
                if (!p.HasExited)
                {
                    // Waiting for exit ensures the process has ended before its working folder is
                    // deleted.
                    p.Kill();
                    p.WaitForExit();
                }
            }
            server.Stop();
            Directory.Delete(dir, true);
        }

        private Process Start()
        {
            // The program runs with dir as its working folder, so its relative log and stop file
            // paths land in dir.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "nxmapper.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
            Process p = Process.Start(psi);
            // Reading both streams asynchronously keeps the pipes drained, so a full pipe can't
            // block the program.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            started.Add(p);
            return p;
        }

        private static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            // Polls every 100 ms. The condition is checked once more after the deadline, so one
            // that turns true at the last moment still counts.
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        // The next line that the program sends, or null.
        private String NextLine(int seconds)
        {
            // Every line arrives on its own connection, as SockPrintLine connects once per line.
            if (!WaitFor(server.Pending, seconds))
            {
                return null;
            }
            using (TcpClient client = server.AcceptTcpClient())
            {
                // ReadLine drops the "\n" that SockPrintLine appends.
                return new StreamReader(client.GetStream()).ReadLine();
            }
        }

        private void Logon(String user, String ip)
        {
            // Single quotes keep the $ in a name such as PC01$ from being expanded by the shell.
            Process.Start("sh", String.Format("{0}/logon.sh '{1}' {2} {3}/eventlog", stubs, user, ip, dir)).WaitForExit();
        }

        // Logons until the program, once it watches the event log, sends a line.
        private String LogonBob()
        {
            Start();
            String line = null;
            // Up to 20 rounds, because events written before the program watches the log may not
            // be seen. The machine account and Administrator log on before bob, so a line sent for
            // either would be accepted first and fail the comparison.
            for (int i = 0; i < 20 && line == null; i++)
            {
                Logon("PC01$", "10.0.0.9");
                Logon("Administrator", "10.0.0.8");
                Logon("bob", "10.0.0.7");
                line = NextLine(3);
            }
            return line;
        }

        [Fact]
        public void LogonIsSentButNotMachineOrAdministrator()
        {
            Assert.Equal("/LHU 10.0.0.7 " + Lib.MD5Hash("bob"), LogonBob());
        }

        [Fact]
        public void NetSessionIsSentOncePerMinuteButNotAdministrator()
        {
            File.WriteAllText(Path.Combine(dir, "sessions.txt"), "10.0.0.4 Administrator\n10.0.0.5 alice\n");
            Start();
            Assert.Equal("/LHU 10.0.0.5 " + Lib.MD5Hash("alice"), NextLine(60));
            String minute = DateTime.Now.ToString("HHmm");
            // A second line within 7 s passes only if the clock minute changed meanwhile, for
            // example a send at 12:00:58 and another at 12:01:02.
            if (NextLine(7) != null)
            {
                Assert.NotEqual(minute, DateTime.Now.ToString("HHmm"));
            }
        }

        [Fact]
        public void RefreshResendsAUserAboutAMinuteLater()
        {
            String line = LogonBob();
            Assert.NotNull(line);
            // The same line must come again within 120 s, with no new logon.
            Assert.Equal(line, NextLine(120));
        }

        [Fact]
        public void SecondInstanceExits()
        {
            Start();
            // Retries until something accepts on MY_PORT, meaning the first instance holds it.
            Assert.True(WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", Global.MY_PORT).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }));
            Process second = Start();
            Assert.True(second.WaitForExit(60000));
            Assert.Equal(255, second.ExitCode);
        }

        [Fact]
        public void InvalidConfigExits()
        {
            String config = Path.Combine(dir, "nxmapper.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"127.0.0.1\"", "value=\"\""));
            Process p = Start();
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(255, p.ExitCode);
            Assert.Contains("Program._main, Invalid config value!", File.ReadAllText(Path.Combine(dir, NxPath.LOG_FILENAME)));
        }

        [Fact]
        public void StopFileAtStartIsDeletedAndALaterOneStops()
        {
            String stop = Path.Combine(dir, NxPath.STOP_FILE);
            File.WriteAllText(stop, "");
            Process p = Start();
            // A stop file present at start must be removed without stopping the program. A new one
            // must then make it exit.
            Assert.True(WaitFor(() => !File.Exists(stop)));
            Assert.False(p.WaitForExit(3000));
            File.WriteAllText(stop, "");
            Assert.True(p.WaitForExit(60000));
        }

        [Fact]
        public void OldLogFilesAreDeleted()
        {
            String log = Path.Combine(dir, NxPath.LOG_FILENAME) + "-";
            String old = log + DateTime.Now.AddDays(-20).ToString("yyyy-MM-dd");
            String yesterday = log + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            Directory.CreateDirectory(Path.Combine(dir, NxPath.LOG_PATH));
            File.WriteAllText(old, "");
            File.WriteAllText(yesterday, "");
            Start();
            // A dated log file 20 days old must be deleted, while yesterday's file is kept.
            Assert.True(WaitFor(() => !File.Exists(old)));
            Assert.True(File.Exists(yesterday));
        }
    }
}
