/*
 * Shows a small progress window that starts the POS web app in the system browser and then exits.
 * On load it closes any running browser processes and reads the registry for the browser's
 * executable. If the browser is missing, it restarts elevated when needed, downloads and runs the
 * installer, and looks again. Before launching, it waits either 10 seconds or 100 milliseconds,
 * chosen from a start time kept in user settings and from a network share config file. The one
 * progress bar shows the installer download and then the countdown to launch.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using wcommon;

namespace wlauncher
{
    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Shared by the installer download callback and the WaitFor timer; both set values from 0
        /// to 100.
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBar1;

        /// <summary>
        /// Start the Torvibex Launcher, first locate Chrome browser, 
        /// install it if it doesn't exit. Once ready launch the Torvibex 
        /// POS in app mode. Exit this Torvibex launcher while the POS 
        /// keeps running.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once when the form loads. Because the method is async void, the installer path
        /// catches its own exceptions and reports them in a message box instead of letting them
        /// escape.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Closes running browser processes first, so the app-mode window starts fresh; a
                // failure is only reported and the launch goes on.
                WCommon.CloseApp(WCommon.APP_BROWSERAPPPROCESS_NAME);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to close all existing Chrome browser windows", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            string browserPath = LocateWebBrowser();
            // With the browser already installed, the launch path never needs administrator
            // rights.
            if (browserPath != null)
            {
                StartTorvibexPOS(browserPath);
                return;
            }       

            // Installing needs administrator rights, so a non-elevated instance asks for elevation
            // and then exits, leaving the rest to the elevated run.
            if (!WCommon.IsAdministrator())
            {
                WCommon.AutoElevate();
                Application.Exit();
                return;
            }

            MessageBox.Show("Google Chrome is not found on this computer. It will be installed now", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            try
            {
                // The download progress shows in progressBar1; a failure in download, installer or
                // launch ends in the single error box below.
                browserPath = await InstallWebBrowser();
                StartTorvibexPOS(browserPath);
            } catch (Exception ex)
            {
                MessageBox.Show("Failed to install and start Google Chrome: " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Locate Chrome executionable, return it's absolite path or null if it was not found
        /// </summary>
        /// <returns></returns>
        private string LocateWebBrowser()
        {
            // The default value of this key holds the browser's open command line, whose
            // executable path is wrapped in double quotes.
            string openCommand = Registry.GetValue($@"HKEY_CLASSES_ROOT\ChromeHTML\shell\open\command", null, null) as string;
            if (openCommand != null)
            {
                // For a value such as "X:\dir\app.exe" --flag "%1", parts[1] is X:\dir\app.exe;
                // with no quote at all there is only one part and the result is null.
                string[] parts = openCommand.Split('\"');
                openCommand = (parts.Length >= 2) ? (parts[1]) : (null);
            }

            if (openCommand != null)
            {
                // A registry entry left behind by an uninstall can point to a missing file, which
                // counts as not found.
                if ((new FileInfo(openCommand)).Exists == false)
                {
                    return null;
                }
            }
            return openCommand;
        }

        private async Task<string> InstallWebBrowser()
        {
            try
            {
                // Stops any installer still running from an earlier attempt so it cannot hold the
                // installer file or run alongside the new one.
                WCommon.TerminateApp2(WCommon.APP_BROWSERINSTALLPROCESS_NAME);
                WCommon.TerminateApp2("chrome_setup");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to terminate Chrome setup: " + ex.Message);
            }

            string configFolder = WCommon.EnsureAppFolderExist();
            string browserInstallFilePath = configFolder + Path.DirectorySeparatorChar + WCommon.APP_BROWSERINSTALLFILE_NAME;
            // A leftover installer is removed so the one that runs is always the freshly
            // downloaded file.
            if (File.Exists(browserInstallFilePath))
            {
                File.Delete(browserInstallFilePath);
            }

            string sourceFileUrl = WCommon.APP_REMOTEFOLDE_URL + "/" + WCommon.APP_BROWSERINSTALLFILE_NAME;
            await Downloader.DownloadFile(sourceFileUrl, browserInstallFilePath, (progressValue) =>
            {
                progressBar1.Value = progressValue;
            });

            // Blocks until the installer process exits, then runs the registry lookup again; the
            // result is null if the install did not register the browser.
            Process startedChrome = Process.Start(browserInstallFilePath);
            startedChrome.WaitForInputIdle();
            startedChrome.WaitForExit();
            return LocateWebBrowser();
        }

        private void StartTorvibexPOS(string browserPath)
        {
            double waitTime = 100;
            DateTime now = DateTime.Now;
            // Defaults to a month ago, so if the setting cannot be read the gap counts as long and
            // the full wait applies.
            DateTime lastTime = DateTime.Now.AddMonths(-1);
            try
            {
                lastTime = Properties.Settings.Default.LastStartTimeSignal;
            } catch (Exception ex)
            {
                // ignore 
            }
            TimeSpan timeSinceLastStart = now.Subtract(lastTime);
            // Only the first start within any 60-second window saves the time, logs an event and
            // waits 10 seconds; a start 30 seconds after the last one keeps the 100 ms wait.
            if (timeSinceLastStart.TotalSeconds > 60)
            {
                Properties.Settings.Default.LastStartTimeSignal = now;
                Properties.Settings.Default.Save();
                WCommon.WriteEventLog(EventLogEntryType.Information, WCommon.EVENTID_WLAUNCHER_STARTINGPOS, $"Torvibex Launcher is starting Torvibex POS");
                waitTime = 10000;
            }

            // With the share off or unconfigured, the wait drops back to 100 ms even on a first
            // start.
            if (NetworkShareNotActive())
            {
                waitTime = 100;
            }
            // The browser is launched, and the launcher exits, only after the timer reports the
            // wait is over.
            WaitFor(waitTime, () =>
            {
                LaunchBrowser(browserPath);
                Application.Exit();
            });
        }

        /// <summary>
        /// Polls every 100 ms on the UI thread with a WinForms timer instead of sleeping, so the
        /// progress bar keeps repainting while it waits.
        /// </summary>
        private void WaitFor(double waitTime, Action handler)
        {
            DateTime startTime = DateTime.Now;
            Timer timer1 = new System.Windows.Forms.Timer();
            timer1.Tick += new EventHandler((object sender, EventArgs e) =>
            {
                double elapsed = DateTime.Now.Subtract(startTime).TotalMilliseconds;
                if (elapsed > waitTime)
                {
                    // Stopped before the handler runs, so a tick arriving later cannot run the
                    // handler a second time.
                    timer1.Stop();
                    handler.Invoke();
                }
                else
                {
                    // With waitTime 10000 and 2500 ms elapsed the bar shows 25; the modulo keeps
                    // the value within the bar's 0 to 100 range.
                    progressBar1.Value = ((int)((elapsed * 100 / waitTime))) % 101;
                }
            });
            timer1.Interval = 100;
            timer1.Start();
        }

        /// <summary>
        /// Launch Chrome browser in app mode and pointed to torvibex.com/apps/
        /// </summary>
        /// <param name="browserPath"></param>
        private Process LaunchBrowser(string browserPath)
        {
            // The --app switch opens the URL in a window with no browser UI, and the extra flag
            // hides the session-restore prompt left behind by the earlier forced close.
            ProcessStartInfo startinfo = new ProcessStartInfo
            {
                FileName = browserPath,
                Arguments = "--disable-session-crashed-bubble --app=" + WCommon.TORVIBEX_APP_URL,
                WindowStyle = ProcessWindowStyle.Maximized

            };

            Process posProcess = null;
            try
            {
                posProcess = Process.Start(startinfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start torvibex.com in Chrome browser. " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // A failed or null start leaves the user to open the page by hand.
            if (posProcess == null)
            {
                MessageBox.Show("You can manually launch Chrome browser and nagivate to https://www,torvibex.com/apps/ to continue", "INFO", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // Waits until the browser window can take input, so the launcher exits only after
                // the POS window is up.
                posProcess.WaitForInputIdle();
            }
            return posProcess;
        }


        /// <summary>
        /// Decides the share is inactive when the config file beside the install folder is missing,
        /// or when it has a SHARE_MODE line that is empty or OFF.
        /// </summary>
        private bool NetworkShareNotActive()
        {
            try
            {
                string shareFilePath = Application.StartupPath + @"\..\share-network\share-config.bat";
                if (File.Exists(shareFilePath) == false)
                {
                    return true;
                }

                using (StreamReader sr = File.OpenText(shareFilePath))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // The match is exact and case-sensitive after trimming, so "set
                        // SHARE_MODE=off" or extra spaces around '=' do not count as inactive.
                        if (line.Equals("set SHARE_MODE=") || line.Equals("set SHARE_MODE=OFF"))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            // Any other content, or any error while reading, counts as an active share, which
            // keeps the longer wait.
            return false;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.progressBar1.Location = new System.Drawing.Point(0, 0);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(384, 42);
            this.progressBar1.TabIndex = 0;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 42);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Launcher";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
