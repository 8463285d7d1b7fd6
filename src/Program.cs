/*
 * Keeps one copy of the program running under a machine-wide mutex name. A later launch asks the
 * running copy, over a local HTTP command, to restore itself. If that request fails, it kills
 * other processes started from the same executable, relaunches itself with the same arguments, and
 * exits. The first copy runs the shell context and releases the mutex when the message loop ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;

namespace EldeTra
{
    internal static class Program
    {
        private const string SingleInstanceMutexName = @"Global\ZalvevelGame.SingleInstance";
        private static Mutex singleInstanceMutex;

        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            // The Global prefix shares the name across sessions; createdNew is true only for the
            // process that made the mutex, and only that process owns it.
            singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
            if (!createdNew)
            {
                if (!TryRestoreExistingInstance())
                {
                    // Either way this process returns without running the shell.
                    RestartAfterStaleInstance(args);
                }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new ShellContext(args));
            }
            finally
            {
                // Runs even if the message loop throws, so the name is freed for the next launch.
                ReleaseSingleInstanceMutex();
            }
        }

        private static bool TryRestoreExistingInstance()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:19949/command?name=restore");
                request.Method = "GET";
                request.Timeout = 2500;
                request.ReadWriteTimeout = 2500;
                // A refused connection or no response within 2.5 seconds throws, and the catch
                // returns false; the response is disposed unread.
                using (request.GetResponse())
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void RestartAfterStaleInstance(string[] args)
        {
            string executablePath = Application.ExecutablePath;
            int currentId = Process.GetCurrentProcess().Id;
            try
            {
                Process[] matches = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath));
                foreach (Process match in matches)
                {
                    try
                    {
                        // Comparing full paths skips other programs with the same file name;
                        // reading MainModule can throw for processes this one can't inspect, and
                        // the empty catch skips them.
                        if (match.Id != currentId &&
                            string.Equals(match.MainModule.FileName, executablePath, StringComparison.OrdinalIgnoreCase))
                        {
                            match.Kill();
                            match.WaitForExit(3000);
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        match.Dispose();
                    }
                }
                // This process does not own the mutex, so ReleaseMutex throws and is ignored;
                // disposing closes its handle, letting the relaunched copy create and own the
                // mutex once no other handle remains.
                ReleaseSingleInstanceMutex();
                Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = JoinCommandLineArguments(args),
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false
                });
            }
            catch
            {
            }
        }

        private static string JoinCommandLineArguments(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return string.Empty;
            }
            var quoted = new List<string>();
            foreach (string arg in args)
            {
                if (string.IsNullOrEmpty(arg))
                {
                    // An empty argument becomes a pair of quotes so it still counts as an
                    // argument.
                    quoted.Add("\"\"");
                }
                else if (arg.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0)
                {
                    // Backslashes before a quote are doubled and the quote escaped, so say "hi"
                    // becomes "say \"hi\"".
                    string escaped = Regex.Replace(arg, "(\\\\*)\"", "$1$1\\\"");
                    // Trailing backslashes are doubled so they don't escape the closing quote, so
                    // C:\My Dir\ becomes "C:\My Dir\\".
                    escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
                    quoted.Add("\"" + escaped + "\"");
                }
                else
                {
                    quoted.Add(arg);
                }
            }
            return string.Join(" ", quoted.ToArray());
        }

        private static void ReleaseSingleInstanceMutex()
        {
            if (singleInstanceMutex == null)
            {
                return;
            }

            try
            {
                singleInstanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            finally
            {
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }
        }
    }
}
