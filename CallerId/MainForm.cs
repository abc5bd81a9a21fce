/*
 * Builds the caller-ID window and joins its parts. The constructor creates the logger over the log
 * box, the caller list, the web service and the modem. It hands the caller list's read and wait
 * methods to the service, and the list's RegisterCaller to the modem. On load the caller list and
 * the service are set up, the saved port settings fill the combo boxes, and the modem opens the
 * port. Start saves the edited settings and opens the port again. Closing sets the isClosing flag,
 * which the logger and modem read through lambdas, then stops the modem and tears down the other
 * parts.
 */
using System;
using System.Windows.Forms;

namespace CallerId
{
    /// <summary>
    /// The port settings, Start/Stop, a command line for the modem and the log. It creates the
    /// logger, the caller list, the web service and the modem, and joins them.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Written only in FormClosing and read through the lambdas given to the logger and modem.
        /// It is volatile so that a read on another thread sees the write.
        /// </summary>
        private volatile bool isClosing = false;
        private readonly SimpleLogger simpleLogger;
        private readonly CallerManager callerManager;
        private readonly WsInterface wsInterface;
        private readonly ComConfigUI comConfigUI;
        private readonly Modem modem;

        public MainForm()
        {
            InitializeComponent();

            simpleLogger = new SimpleLogger(() => isClosing, tbLog);
            callerManager = new CallerManager(simpleLogger);
            // The shutdown handler runs Close through UIThread. Closing therefore raises
            // FormClosing and runs the same teardown as a user closing the window.
            wsInterface = new WsInterface(simpleLogger)
            {
                GetCallersFunc = callerManager.GetRecentCallers,
                WaitForCallFunc = callerManager.WaitForCall,
                ShutdownServiceHandler = () => this.UIThread(Close)
            };
            comConfigUI = new ComConfigUI(simpleLogger, cbPortName, cbBaudRate, cbParity, cbDataBits, cbStopBits, cbHandshake);
            modem = new Modem(simpleLogger, OnWorkingStatusChanged, callerManager.RegisterCaller, () => isClosing);
        }

        /// <summary>
        /// The endpoint is logged only after Setup. The port is opened with false here, while the
        /// Start button passes true.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            callerManager.SetUp();
            wsInterface.Setup();
            simpleLogger.LogMessage(String.Format("Serving on {0}", wsInterface.Endpoint()));

            ComConfig comConfig = ComConfig.LoadCurrentSettings();
            comConfigUI.SetupSelections(comConfig);
            modem.StartPort(false, comConfig);
        }

        /// <summary>
        /// The modem calls this with its working state. UIThread moves the button change onto the
        /// form's thread. The two buttons stay opposite: when working is true, Start is disabled
        /// and Stop is enabled.
        /// </summary>
        private void OnWorkingStatusChanged(Boolean working)
        {
            btnStart.UIThread(() =>
            {
                btnStart.Enabled = !working;
                btnStop.Enabled = working;
            });
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            ComConfig comConfig;
            // A FormatException from the selections is logged and the click ends before Save.
            // Settings that fail to parse are never saved and the port is left as it was.
            try
            {
                comConfig = comConfigUI.GetComConfig();
            }
            catch (FormatException ex)
            {
                simpleLogger.ReportError(true, String.Format("Invalid port settings. {0}", ex.Message));
                return;
            }
            comConfig.Save();
            modem.StartPort(true, comConfig);
        }

        private async void btnStop_Click(object sender, EventArgs e)
        {
            await modem.ClosePort(true);
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            // A carriage return is appended to end the typed command line.
            modem.SendMessage(tbCommand.Text + "\r");
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            isClosing = true;
            // The ClosePort task is discarded, not awaited. The caller list, service and logger
            // are torn down while the port may still be closing. isClosing is set first, so their
            // callbacks already see true.
            _ = modem.ClosePort(false);
            callerManager.Teardown();
            wsInterface.Teardown();
            simpleLogger.TearDown();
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblPortName = new System.Windows.Forms.Label();
            this.cbPortName = new System.Windows.Forms.ComboBox();
            this.lblBaudRate = new System.Windows.Forms.Label();
            this.cbBaudRate = new System.Windows.Forms.ComboBox();
            this.lblParity = new System.Windows.Forms.Label();
            this.cbParity = new System.Windows.Forms.ComboBox();
            this.lblDataBits = new System.Windows.Forms.Label();
            this.cbDataBits = new System.Windows.Forms.ComboBox();
            this.lblStopBits = new System.Windows.Forms.Label();
            this.cbStopBits = new System.Windows.Forms.ComboBox();
            this.lblHandshake = new System.Windows.Forms.Label();
            this.cbHandshake = new System.Windows.Forms.ComboBox();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.tbCommand = new System.Windows.Forms.TextBox();
            this.btnSend = new System.Windows.Forms.Button();
            this.tbLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lblPortName
            // 
            this.lblPortName.AutoSize = true;
            this.lblPortName.Location = new System.Drawing.Point(12, 15);
            this.lblPortName.Name = "lblPortName";
            this.lblPortName.Text = "Port";
            // 
            // cbPortName
            // 
            this.cbPortName.Location = new System.Drawing.Point(90, 12);
            this.cbPortName.Name = "cbPortName";
            this.cbPortName.Size = new System.Drawing.Size(120, 21);
            this.cbPortName.TabIndex = 0;
            // 
            // lblBaudRate
            // 
            this.lblBaudRate.AutoSize = true;
            this.lblBaudRate.Location = new System.Drawing.Point(12, 42);
            this.lblBaudRate.Name = "lblBaudRate";
            this.lblBaudRate.Text = "Baud rate";
            // 
            // cbBaudRate
            // 
            this.cbBaudRate.Location = new System.Drawing.Point(90, 39);
            this.cbBaudRate.Name = "cbBaudRate";
            this.cbBaudRate.Size = new System.Drawing.Size(120, 21);
            this.cbBaudRate.TabIndex = 1;
            // 
            // lblParity
            // 
            this.lblParity.AutoSize = true;
            this.lblParity.Location = new System.Drawing.Point(12, 69);
            this.lblParity.Name = "lblParity";
            this.lblParity.Text = "Parity";
            // 
            // cbParity
            // 
            this.cbParity.Location = new System.Drawing.Point(90, 66);
            this.cbParity.Name = "cbParity";
            this.cbParity.Size = new System.Drawing.Size(120, 21);
            this.cbParity.TabIndex = 2;
            // 
            // lblDataBits
            // 
            this.lblDataBits.AutoSize = true;
            this.lblDataBits.Location = new System.Drawing.Point(230, 15);
            this.lblDataBits.Name = "lblDataBits";
            this.lblDataBits.Text = "Data bits";
            // 
            // cbDataBits
            // 
            this.cbDataBits.Location = new System.Drawing.Point(310, 12);
            this.cbDataBits.Name = "cbDataBits";
            this.cbDataBits.Size = new System.Drawing.Size(120, 21);
            this.cbDataBits.TabIndex = 3;
            // 
            // lblStopBits
            // 
            this.lblStopBits.AutoSize = true;
            this.lblStopBits.Location = new System.Drawing.Point(230, 42);
            this.lblStopBits.Name = "lblStopBits";
            this.lblStopBits.Text = "Stop bits";
            // 
            // cbStopBits
            // 
            this.cbStopBits.Location = new System.Drawing.Point(310, 39);
            this.cbStopBits.Name = "cbStopBits";
            this.cbStopBits.Size = new System.Drawing.Size(120, 21);
            this.cbStopBits.TabIndex = 4;
            // 
            // lblHandshake
            // 
            this.lblHandshake.AutoSize = true;
            this.lblHandshake.Location = new System.Drawing.Point(230, 69);
            this.lblHandshake.Name = "lblHandshake";
            this.lblHandshake.Text = "Handshake";
            // 
            // cbHandshake
            // 
            this.cbHandshake.Location = new System.Drawing.Point(310, 66);
            this.cbHandshake.Name = "cbHandshake";
            this.cbHandshake.Size = new System.Drawing.Size(120, 21);
            this.cbHandshake.TabIndex = 5;
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(450, 10);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(90, 25);
            this.btnStart.TabIndex = 6;
            this.btnStart.Text = "Start";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnStop
            // 
            this.btnStop.Enabled = false;
            this.btnStop.Location = new System.Drawing.Point(450, 40);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(90, 25);
            this.btnStop.TabIndex = 7;
            this.btnStop.Text = "Stop";
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // tbCommand
            // 
            this.tbCommand.Location = new System.Drawing.Point(12, 100);
            this.tbCommand.Name = "tbCommand";
            this.tbCommand.Size = new System.Drawing.Size(418, 20);
            this.tbCommand.TabIndex = 8;
            // 
            // btnSend
            // 
            this.btnSend.Location = new System.Drawing.Point(450, 97);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(90, 25);
            this.btnSend.TabIndex = 9;
            this.btnSend.Text = "Send";
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // tbLog
            // 
            this.tbLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbLog.Location = new System.Drawing.Point(12, 135);
            this.tbLog.Multiline = true;
            this.tbLog.Name = "tbLog";
            this.tbLog.ReadOnly = true;
            this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbLog.Size = new System.Drawing.Size(528, 300);
            this.tbLog.TabIndex = 10;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(552, 447);
            this.Controls.Add(this.lblPortName);
            this.Controls.Add(this.cbPortName);
            this.Controls.Add(this.lblBaudRate);
            this.Controls.Add(this.cbBaudRate);
            this.Controls.Add(this.lblParity);
            this.Controls.Add(this.cbParity);
            this.Controls.Add(this.lblDataBits);
            this.Controls.Add(this.cbDataBits);
            this.Controls.Add(this.lblStopBits);
            this.Controls.Add(this.cbStopBits);
            this.Controls.Add(this.lblHandshake);
            this.Controls.Add(this.cbHandshake);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.tbCommand);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.tbLog);
            this.Name = "MainForm";
            this.Text = "Caller ID";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblPortName;
        private System.Windows.Forms.ComboBox cbPortName;
        private System.Windows.Forms.Label lblBaudRate;
        private System.Windows.Forms.ComboBox cbBaudRate;
        private System.Windows.Forms.Label lblParity;
        private System.Windows.Forms.ComboBox cbParity;
        private System.Windows.Forms.Label lblDataBits;
        private System.Windows.Forms.ComboBox cbDataBits;
        private System.Windows.Forms.Label lblStopBits;
        private System.Windows.Forms.ComboBox cbStopBits;
        private System.Windows.Forms.Label lblHandshake;
        private System.Windows.Forms.ComboBox cbHandshake;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.TextBox tbCommand;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.TextBox tbLog;
    }
}
