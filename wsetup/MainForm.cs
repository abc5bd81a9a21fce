/*
 * Setup window that does all its work on load. It stops other copies of setup and any running
 * launcher, re-registers the event log source and fills the progress bar. It then starts the
 * launcher from a sibling folder on a background thread. The application exits once the launcher
 * is idle or could not be started.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace wsetup
{
    public class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // TerminateApp2 spares the calling process, so this stops only other setup
                // instances.
                wcommon.WCommon.TerminateApp2(wcommon.WCommon.APP_SETUPPROCESS_NAME);
                wcommon.WCommon.TerminateApp2(wcommon.WCommon.APP_LAUNCHERPROCESS_NAME);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to terminate Torvibex Launcher process: " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }

            // Unlike the process termination above, failures in these event log calls are not
            // caught here.
            wcommon.WCommon.DeleteEventLogSourceIfNeeded();
            wcommon.WCommon.CreateEventLogSourceIfNeeded();

            progressBar1.Value = 100;

            //start wlauncher.exe
            string appParentFolderPath = wcommon.WCommon.GetParentFolder(wcommon.WCommon.GetAppFolder());
            // With the app in C:\P\wsetup, this gives C:\P\wlauncher\wlauncher.exe.
            string launcherFilePath = appParentFolderPath + Path.DirectorySeparatorChar
                 + wcommon.WCommon.APP_LAUNCHERPROCESS_NAME + Path.DirectorySeparatorChar
                 + wcommon.WCommon.APP_LAUNCHERFILE_NAME + ".exe";
            StartLauncher(launcherFilePath);
        }



        private void StartLauncher(string launcherFilePath)
        {
            // Runs off the UI thread so that a message box or the wait for the launcher does not
            // block the form.
            System.Threading.Thread th = new System.Threading.Thread(() =>
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = launcherFilePath,
                };
                var proc = StartSecureProcess(processStartInfo);
                if (proc != null)
                {
                    proc.WaitForInputIdle();
                }
                // Exits setup whether or not the launcher started.
                Application.Exit();
            });
            th.Start();
        }
        /// <summary>
        /// Tries twice. The message between the attempts tells the user to accept the permission
        /// prompt, and a second failure returns null.
        /// </summary>
        Process StartSecureProcess(ProcessStartInfo startInfo)
        {
            try
            {
                return Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                MessageBox.Show("Could not start " + startInfo.FileName + " " + ex.Message
                    + "\r\nPlease choose YES if the computer ask you to allow Torvibex application to make changes", "Torvibex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                try
                {
                    return Process.Start(startInfo);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    return null;
                }
            }
        }


        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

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
            this.progressBar1.Step = 1;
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
            this.Text = "Setup";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.ProgressBar progressBar1;
    }
}
