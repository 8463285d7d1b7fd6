/*
 * Runs a Windows Forms application context that shows one main window and listens for HTTP
 * requests on a fixed loopback port. A request to /command with name=restore brings the window
 * back to the front, and any other request gets 404. Listener callbacks run off the UI thread, so
 * the restore is queued onto the window's thread.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace EldeTra
{
    internal class ShellContext : ApplicationContext
    {
        /// <summary>
        /// HttpListener prefixes must end with a slash, and only URLs under this prefix reach the
        /// callback.
        /// </summary>
        private const string CommandPrefix = "http://127.0.0.1:19949/";
        private readonly Form mainWindow;
        private readonly HttpListener commandListener;

        public ShellContext(string[] args)
        {
            mainWindow = new Form();
            mainWindow.Text = "EldeTra";
            MainForm = mainWindow;
            mainWindow.Show();

            commandListener = new HttpListener();
            commandListener.Prefixes.Add(CommandPrefix);
            commandListener.Start();
            // Starts the first asynchronous accept; each completion queues the next one in
            // OnCommandRequest.
            commandListener.BeginGetContext(OnCommandRequest, null);
        }

        private void OnCommandRequest(IAsyncResult result)
        {
            HttpListenerContext context = commandListener.EndGetContext(result);
            // The listener queues the next accept before handling this request, so later requests
            // are still accepted.
            commandListener.BeginGetContext(OnCommandRequest, null);

            HttpListenerRequest request = context.Request;
            if (request.Url.AbsolutePath == "/command" && request.QueryString["name"] == "restore")
            {
                // BeginInvoke queues the restore and returns at once, so 200 is sent before the
                // window actually changes.
                mainWindow.BeginInvoke(new MethodInvoker(RestoreMainWindow));
                context.Response.StatusCode = 200;
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        private void RestoreMainWindow()
        {
            // Show and Activate alone leave a minimized window minimized, so its state is set back
            // to Normal first.
            if (mainWindow.WindowState == FormWindowState.Minimized)
            {
                mainWindow.WindowState = FormWindowState.Normal;
            }
            mainWindow.Show();
            mainWindow.Activate();
        }
    }
}
