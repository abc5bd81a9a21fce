/*
 * Buffers the last 100 timestamped log lines and shows them in a TextBox from a dedicated writer
 * thread. LogMessage appends under the _logLines lock and pulses the LogViewer monitor.
 * WritingLoop waits on that monitor and redraws the whole buffer each time it wakes. TearDown
 * clears _continue and pulses, so the waiting thread can leave its loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CallerId
{
    public class SimpleLogger
    {
        private readonly Thread writeLogThread;
        private Boolean _continue;
        private readonly Func<Boolean> IsAppClosing;
        private readonly TextBox LogViewer;

        private List<String> _logLines = new List<String>();

        public SimpleLogger(Func<Boolean> IsAppClosing, TextBox LogViewer)
        {
            this.IsAppClosing = IsAppClosing;
            this.LogViewer = LogViewer;
            // This is a foreground thread blocked in Wait, so TearDown has to pulse it before the
            // process can end.
            writeLogThread = new Thread(WritingLoop);
            _continue = true;
            writeLogThread.Start();
        }

        public void TearDown()
        {
            _continue = false;
            lock(LogViewer)
            {
                System.Threading.Monitor.PulseAll(LogViewer);
            }
        }

        public void WritingLoop()
        {
            while (_continue && (!IsAppClosing.Invoke()))
            {
                try
                {
                    lock (LogViewer)
                    {
                        // A pulse sent while this thread is busy redrawing is lost. Because each
                        // redraw shows the whole buffer, the missed lines still appear at the next
                        // message.
                        System.Threading.Monitor.Wait(LogViewer);
                        UpdateLogViewer();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed updating log viewer {0}", ex.Message);
                }
            }
        }

        public void ReportError(Boolean guiMode, String message)
        {
            LogMessage(message);
            if (guiMode)
            {
                MessageBox.Show(message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public void LogMessage(String message)
        {
            if (IsAppClosing.Invoke())
            {
                return;
            }
            DateTime now = DateTime.Now;
            // The millisecond part isn't padded, so 7 ms shows as "7", not "007".
            String putMessage = now.ToShortDateString() + " " + now.ToShortTimeString() + " " + now.Millisecond + " : " + message;
            lock(_logLines)
            {
                _logLines.Add(putMessage);
                // Caps the buffer at 100 lines; adding a 101st drops the oldest.
                while(_logLines.Count > 100)
                {
                    _logLines.RemoveAt(0);
                }
            }
            lock (LogViewer)
            {
                System.Threading.Monitor.Pulse(LogViewer);
            }
        }

        private void UpdateLogViewer()
        {
            if (IsAppClosing.Invoke())
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            lock(_logLines)
            {
                foreach(var ll in _logLines)
                {
                    sb.Append(ll).Append("\r\n");
                }
            }
            String logText = sb.ToString();
            // The text is built before this call, so the lambda touches only the TextBox and not
            // _logLines.
            LogViewer.UIThread(() =>
            {
                LogViewer.Text = logText;
                LogViewer.SelectionStart = logText.Length;
                LogViewer.SelectionLength = 0;
                LogViewer.ScrollToCaret();
            });
        }

    }
}
