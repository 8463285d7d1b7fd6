/*
 * Starts the built program under mono as a separate process and polls its loopback command
 * endpoint until it answers. It then checks that restore returns 200 and an unknown name returns
 * 404, and kills the process afterwards.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Xunit;

namespace EldeTra.Tests
{
    public class ShellContextTests
    {
        [Fact]
        public void RunningShellAnswersRestoreCommand()
        {
            string executablePath = Type.GetType("EldeTra.Program, Program", true).Assembly.Location;
            Process shell = Process.Start(new ProcessStartInfo("mono", "\"" + executablePath + "\"") { UseShellExecute = false });
            try
            {
                int status = 0;
                // The test tries up to 60 times at 500 ms each, about 30 seconds, and a status of
                // 0 means no HTTP response yet.
                for (int attempt = 0; attempt < 60 && status == 0; attempt++)
                {
                    Thread.Sleep(500);
                    status = CommandStatus("restore");
                }
                Assert.Equal(200, status);
                Assert.Equal(404, CommandStatus("bogus"));
            }
            finally
            {
                // The process is killed even when an assertion fails, so the shell does not
                // outlive the test.
                shell.Kill();
            }
        }

        private static int CommandStatus(string name)
        {
            // This URL must match the shell's listener prefix and port.
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:19949/command?name=" + name);
            request.Timeout = 2500;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return (int)response.StatusCode;
                }
            }
            catch (WebException e)
            {
                // A 404 arrives as a WebException that carries a response, while a refused
                // connection or timeout has none and maps to 0.
                return e.Response == null ? 0 : (int)((HttpWebResponse)e.Response).StatusCode;
            }
        }
    }
}
