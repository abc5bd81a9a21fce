using NHttp;
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace CallerId
{
    /// <summary>
    /// Lets any thread update a control; when called on the UI thread the action runs at once,
    /// otherwise it is queued and may run after this returns.
    /// </summary>
    public static class ControlExtensions
    {
        /// <summary>
        /// Executes the Action asynchronously on the UI thread, does not block execution on the calling thread.
        /// </summary>
        /// <param name="code">the code to execute on the UI thread</param>
        public static void UIThread(this Control @this, Action code)
        {
            if (@this.InvokeRequired)
            {
                @this.BeginInvoke(code);
            }
            else
            {
                code.Invoke();
            }
        }
    }
}
