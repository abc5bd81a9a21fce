/*
 * Reads caller ID reports from a modem on a serial port. StartPort opens the port, enables caller
 * ID reporting and starts ReadingLoop on its own thread. Each received line, or null after a read
 * timeout, goes to ProcessDataReceived, which gathers NAME and NMBR lines into one reused CallInfo
 * and hands it to onCallReceived. ClosePort clears the _continue flag shared with the loop, waits
 * for the thread, then closes the port; the loop calls ClosePort itself when a read fails.
 */
using System;
using System.IO.Ports;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace CallerId
{
    class Modem
    {
        private readonly SimpleLogger simpleLogger;
        private readonly Action<Boolean> OnWorkingStatusChanged;
        private readonly Action<CallInfo> onCallReceived;
        private readonly Func<Boolean> IsAppClosing;
        private Boolean _continue = false;
        private SerialPort _serialPort = null;
        private Thread _readThread = null;
        /// <summary>
        /// Reused for every call and cleared right after each hand-off, so onCallReceived must copy
        /// what it keeps.
        /// </summary>
        private readonly CallInfo lastCall = new CallInfo();

        private readonly String namePrefix = "NAME = ";
        private readonly int namePrefixIdx = "NAME = ".Length;
        private readonly String phonePrefix = "NMBR = ";
        /// <summary>
        /// Both prefixes are 7 characters, so "NMBR = 12345 " becomes "12345" after Substring and
        /// Trim.
        /// </summary>
        private readonly int phoneStartIdx = "NMBR = ".Length;

        public Modem(SimpleLogger simpleLogger, Action<Boolean> OnWorkingStatusChanged, Action<CallInfo> onCallReceived, Func<Boolean> IsAppClosing)
        {
            this.simpleLogger = simpleLogger;
            this.OnWorkingStatusChanged = OnWorkingStatusChanged;
            this.onCallReceived = onCallReceived;
            this.IsAppClosing = IsAppClosing;
        }

        public SerialPort StartPort(Boolean guiMode, ComConfig comConfig)
        {
            try
            {
                simpleLogger.LogMessage("Starting...");
                simpleLogger.LogMessage( String.Format("Port {0}", comConfig.PortName));
                simpleLogger.LogMessage( String.Format("BaudRate {0}", comConfig.BaudRate));
                simpleLogger.LogMessage( String.Format("Parity {0}", comConfig.Parity));
                simpleLogger.LogMessage( String.Format("Data Bits {0}", comConfig.DataBits));
                simpleLogger.LogMessage( String.Format("Stop Bits {0}", comConfig.StopBits));
                simpleLogger.LogMessage( String.Format("Handshake {0}", comConfig.Handshake));

                // Parity, StopBits and Handshake arrive as text and must match enum member names
                // such as "None"; otherwise Enum.Parse throws into the catch below. The 500 ms
                // ReadTimeout makes ReadLine return often enough for ReadingLoop to check
                // _continue and to flush a call.
                _serialPort = new System.IO.Ports.SerialPort()
                {
                    PortName = comConfig.PortName,
                    BaudRate = comConfig.BaudRate,
                    Parity = (Parity)Enum.Parse(typeof(Parity), comConfig.Parity),
                    DataBits = comConfig.DataBits,
                    StopBits = (StopBits)Enum.Parse(typeof(StopBits), comConfig.StopBits),
                    Handshake = (Handshake)Enum.Parse(typeof(Handshake), comConfig.Handshake),
                    RtsEnable = true,
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };
                _serialPort.Open();

                _serialPort.Write("AT\r");
                // AT+VCID=1 asks the modem for formatted caller ID, which produces the NAME = and
                // NMBR = lines that ProcessDataReceived parses.
                _serialPort.Write("AT+VCID=1\r");

                _readThread = new Thread(ReadingLoop);
                // Set before Start, or the new thread could see false and exit at once.
                _continue = true;
                _readThread.Start();

                OnWorkingStatusChanged.Invoke(true);

                return _serialPort;
            }
            catch (Exception ex)
            {
                String message = String.Format("Failed to start. {0}", ex.Message);
                simpleLogger.ReportError(guiMode, message);
                _serialPort?.Close();
                return null;
            }
        }

        public async Task<int> ClosePort(Boolean guiMode)
        {
            // Clearing the flag first lets ReadingLoop exit after its current ReadLine, within
            // about 500 ms, well inside the 5000 ms join.
            _continue = false;
            OnWorkingStatusChanged.Invoke(false);

            // The join runs on a pool thread, so the caller isn't blocked while it waits.
            await Task.Run(() =>
                {
                    if (_readThread != null)
                    {
                        try
                        {
                            if (!_readThread.Join(5000))
                            {
                                String message = "Failed to stop the current operation (2)";
                                simpleLogger.ReportError(false, message);
                            }
                        }
                        catch (Exception ex)
                        {
                            String message = String.Format("Failed to stop the current operation (2): {0}", ex.Message);
                            simpleLogger.ReportError(guiMode, message);
                        }
                        _readThread = null;
                    }
                });

            if (_serialPort != null)
            {
                try
                {
                    // Closed after the join, so normally no ReadLine is still running on it.
                    _serialPort.Close();
                }
                catch (Exception ex)
                {
                    String message = String.Format("Failed to stop the current operation (1): {0}", ex.Message);
                    simpleLogger.ReportError(guiMode, message);
                }
                _serialPort = null;
            }
            return 0;
        }

        /// <summary>
        /// Returns false when no port is open or the write throws, for example on the 500 ms
        /// WriteTimeout.
        /// </summary>
        public Boolean SendMessage(String message)
        {
            if (_serialPort != null)
            {
                try
                {
                    _serialPort.Write(message);
                    return true;
                }
                catch (Exception ex)
                {
                    simpleLogger.LogMessage(String.Format("Faied to send " + message + " {0}", ex.Message));
                }
            }
            return false;
        }

        public void ReadingLoop()
        {
            while (_continue && (!IsAppClosing.Invoke()))
            {
                try
                {
                    string message = _serialPort.ReadLine();
                    ProcessDataReceived(message);
                }
                catch (TimeoutException)
                {
                    // A 500 ms pause with no full line ends a call report, so a call still waiting
                    // for its second line is published.
                    ProcessDataReceived(null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(String.Format("Failed to read from modem {0}", ex.Message));
                    // The port is gone (the modem was unplugged): stop listening, unless a stop is
                    // already under way; Start opens it again.
                    if (_continue)
                    {
                        // ClosePort clears _continue before its first await, so this loop stops at
                        // its next check; the returned task is discarded.
                        _ = ClosePort(false);
                    }
                }
            }
        }

        /// <summary>
        /// Trace: "NMBR = 12345" stores the phone and publishes only if Name is already non-null. A
        /// following "NAME = X" then stores the name and publishes, because Phone is set. An empty
        /// line, a RING line or a timeout publishes whatever was gathered. Publishing calls
        /// onCallReceived only if IsValid passes, and it clears lastCall either way.
        /// </summary>
        private void ProcessDataReceived(string message)
        {
            Boolean publishCall = false;
            if (message != null)
            {
                if (message.StartsWith(phonePrefix))
                {
                    lastCall.Phone = message.Substring(phoneStartIdx).Trim();
                    publishCall = lastCall.Name != null;
                }
                else if (message.StartsWith(namePrefix))
                {
                    lastCall.Name = message.Substring(namePrefixIdx).Trim();
                    publishCall = lastCall.Phone != null;
                }
                else if (message.Length == 0 || message.StartsWith("RING"))
                {
                    publishCall = true;
                }
                simpleLogger.LogMessage(message);
            }
            else
            {
                publishCall = true;
            }

            if (publishCall)
            {
                if (lastCall.IsValid())
                {
                    onCallReceived.Invoke(lastCall);
                }
                lastCall.Clear();
            }
        }
    }
}
