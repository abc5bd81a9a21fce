/*
 * Keeps the latest caller and a capped caller history, and lets request threads block until a new
 * call arrives. RegisterCaller copies each call into LastCall under its monitor and pulses
 * waiters, then appends it to the history and saves that as JSON in the settings. WaitForCall
 * compares a client's last seen Id with LastCall.Id and otherwise waits on the same monitor;
 * Teardown pulses that monitor to release waiters. SetUp reloads the saved history.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using CallerId.Properties;

namespace CallerId
{
    class CallerManager
    {
        private readonly SimpleLogger simpleLogger;
        private readonly List<CallInfo> RecentCallerInfos = new List<CallInfo>();
        /// <summary>
        /// Also the monitor for WaitForCall; its fields change only under that lock, and clients
        /// get copies from CreateResponseCallInfo, never this instance.
        /// </summary>
        public readonly CallInfo LastCall = new CallInfo();

        public CallerManager(SimpleLogger simpleLogger)
        {
            this.simpleLogger = simpleLogger;
        }

        public void SetUp()
        {
            String json = null;
            try
            {
                json = Settings.Default.RecentCallers;
            }
            catch (Exception ex)
            {
                simpleLogger.LogMessage(String.Format("Failed to load recent callers from file {0}", ex.Message));
            }
            // A missing setting or bad JSON leaves the history empty; either failure is only
            // logged.
            if (json != null && json.Length > 0)
            {
                try
                {
                    RecentCallerInfos.AddRange(JsonSerializer.Deserialize<List<CallInfo>>(json));
                }
                catch (Exception ex)
                {
                    simpleLogger.LogMessage(String.Format("Failed to parse loaded data of the recent caller {0}", ex.Message));
                }
            }
        }

        public void Teardown()
        {
            lock (LastCall)
            {
                System.Threading.Monitor.PulseAll(LastCall);
            }
        }

        public void RegisterCaller(CallInfo newCallInfo)
        {
            // Copying the call with a fresh UTC stamp keeps the stored entry intact if the sender
            // later clears or reuses its object.
            CallInfo ci = new CallInfo
            {
                Name = newCallInfo.Name,
                Phone = newCallInfo.Phone,
                Date = DateTime.UtcNow
            };

            lock(LastCall)
            {
                // The Id counts milliseconds since DateTime.MinValue, so Ids grow with time and
                // are positive; a call one second after another gets an Id 1000 higher.
                LastCall.Id = (long)ci.Date.Subtract(DateTime.MinValue).TotalMilliseconds;
                LastCall.Name = ci.Name;
                LastCall.Phone = ci.Phone;
                LastCall.Date = ci.Date;
                System.Threading.Monitor.PulseAll(LastCall);
            }
            lock (RecentCallerInfos)
            {
                RecentCallerInfos.Add(ci);
                // With the cap at 50, adding a 51st entry drops the oldest.
                while(RecentCallerInfos.Count > RECENT_CALLS_COUNT)
                {
                    RecentCallerInfos.RemoveAt(0);
                }
                try
                {
                    // Saving under the list lock keeps two registrations from interleaving their
                    // saves.
                    Settings.Default.RecentCallers = JsonSerializer.Serialize<List<CallInfo>>(RecentCallerInfos);
                    Settings.Default.Save();
                }
                catch (Exception ex)
                {
                    simpleLogger.LogMessage(String.Format("Failed to save recent caller data {0}", ex.Message));
                }

            }
        }

        private CallInfo CreateResponseCallInfo(CallInfo callInfo)
        {
            return new CallInfo
            {
                Id = callInfo.Id,
                Name = callInfo.Name,
                Phone = callInfo.Phone,
                Date = callInfo.Date
            };
        }

        /// <summary>
        /// Returns a copy of LastCall at once if the client hasn't seen it. If previousCall.Id
        /// equals LastCall.Id, Wait releases the lock for up to WAIT_TIMEOUT so that RegisterCaller
        /// can pulse. A null result means there was no new call in that time.
        /// </summary>
        public CallInfo WaitForCall(CallInfo previousCall)
        {
            lock (LastCall)
            {
                if (LastCall.Id > 0)
                {
                    // one call has been already registered
                    if (previousCall == null)
                    {
                        // and the last one received as the initial call
                        return CreateResponseCallInfo(LastCall);
                    }
                    else
                    {
                        if (LastCall.Id != previousCall.Id)
                        {
                            // The saved call is different from the last one
                            return CreateResponseCallInfo(LastCall);
                        }
                    }
                }

                // No calls during this visit, still previosCallId is valid
                if (System.Threading.Monitor.Wait(LastCall, WAIT_TIMEOUT))
                {
                    // who know how long we have been waiting 
                    if (LastCall.Id > 0)
                    {
                        return CreateResponseCallInfo(LastCall);
                    }
                    // return NULL such we get the same value for previousCall
                }
            }
            return null;
        }

        public GetCallersResponse GetRecentCallers(GetCallersRequest getCallerRequest)
        {
            lock (RecentCallerInfos)
            {
                // GetRange copies the list under the lock, so the copy can be serialized later
                // without racing RegisterCaller.
                return new GetCallersResponse
                {
                    CallerInfos = RecentCallerInfos.GetRange(0, RecentCallerInfos.Count)
                };
            }
        }

        private const int RECENT_CALLS_COUNT = 50;
        // 250000 ms << 5 minutes - the browser outstanding request timeout
        private const int WAIT_TIMEOUT = 250000; 
    }
}
