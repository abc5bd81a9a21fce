/*
 * Starts the WinForms app after making sure only one copy runs. EnsureSingleInstance asks any
 * other process with the same name to quit, both through the local /shutdown endpoint and by
 * closing its main window. It then waits for that process and kills it as a last resort; only
 * after that are settings checked and MainForm run.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Net;

namespace CallerId
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (EnsureSingleInstance())
            {
                wcommon.WCommon.CheckSettings();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }

        private static Boolean EnsureSingleInstance()
        {
            Boolean IsAnotherProcessRunning = false;
            Process currentProcess = Process.GetCurrentProcess();
            // Matching is by process name, so any process sharing the executable name is treated
            // as another instance.
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
            foreach(Process process in processes)
            {
                if (process.Id != currentProcess.Id)
                {
                    IsAnotherProcessRunning = true;
                    try
                    {
                        // HttpWebRequest defaults to GET, which WsInterface requires before it
                        // calls its shutdown handler. Any failure, such as nothing listening on
                        // the port, is ignored, and the window close below still happens.
                        HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(
                            String.Format("http://localhost:{0}/shutdown", WsInterface.SVC_PORT)
                        );
                        var response = request.GetResponse();
                        response.Close();
                    }
                    catch(Exception)
                    {
                        
                    }
                    process.CloseMainWindow();
                }
            }

            if (IsAnotherProcessRunning)
            {
                // we have try to shut it down, let's wait
                DateTime start = DateTime.Now;
                // Polls every 100 ms for up to about 10 seconds and stops early once no other
                // instance is found; processes keeps the last poll's list for the kill step.
                do
                {
                    Thread.Sleep(100);
                    IsAnotherProcessRunning = false;
                    processes = Process.GetProcessesByName(currentProcess.ProcessName);
                    foreach (Process process in processes)
                    {
                        if (process.Id != currentProcess.Id)
                        {
                            IsAnotherProcessRunning = true;
                        }
                    }
                }
                while (DateTime.Now.Subtract(start).TotalSeconds <= 10 && IsAnotherProcessRunning != false);

            }

            if (IsAnotherProcessRunning)
            {
                MessageBox.Show("Another instance of the application is still running. Try to terminate it now",
                    Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                foreach (Process process in processes)
                {
                    if (process.Id != currentProcess.Id)
                    {
                        process.Kill();
                    }
                }
            }
            // Every path returns true, so Main always goes on to start the form.
            return true;
        }
    }
}
