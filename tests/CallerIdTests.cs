using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CallerId;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>CallerId's logger, caller list and web service, joined as its MainForm joins them.</summary>
    sealed class CallerService : IDisposable
    {
        public readonly TextBox LogBox = new TextBox();
        public readonly SimpleLogger Logger;
        public readonly CallerManager Callers;
        public readonly WsInterface Service;
        /// <summary>
        /// Counts calls to the shutdown handler, which stands where MainForm would close the
        /// window.
        /// </summary>
        public int Shutdowns;
        /// <summary>
        /// Each Send overwrites this, so a check reads only the headers of the latest call. It
        /// stays correct only while tests run one at a time.
        /// </summary>
        public static WebHeaderCollection LastHeaders;

        public CallerService()
        {
            // Cleared before SetUp, so the caller list starts with no callers stored by an earlier
            // test or run.
            CallerId.Properties.Settings.Default.RecentCallers = "";
            Logger = new SimpleLogger(() => false, LogBox);
            Callers = new CallerManager(Logger);
            Service = new WsInterface(Logger)
            {
                GetCallersFunc = Callers.GetRecentCallers,
                WaitForCallFunc = Callers.WaitForCall,
                ShutdownServiceHandler = () => Shutdowns++
            };
            Callers.SetUp();
            Service.Setup();
        }

        public static string Send(string method, string path, string body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:29281" + path);
            request.Method = method;
            // The wait-for-caller requests stay open until a call is registered. This 20-second
            // timeout bounds that wait.
            request.Timeout = 20000;
            if (body != null)
            {
                using (var writer = new StreamWriter(request.GetRequestStream())) { writer.Write(body); }
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                LastHeaders = response.Headers;
                return reader.ReadToEnd();
            }
        }

        public void Register(string name, string phone)
        {
            Callers.RegisterCaller(new CallInfo { Name = name, Phone = phone });
        }

        /// <summary>
        /// Tears down in the same order as FormClosing, with no modem involved.
        /// </summary>
        public void Dispose()
        {
            Callers.Teardown();
            Service.Teardown();
            Logger.TearDown();
        }
    }

    public class CallerIdServiceTests
    {
        private static List<CallInfo> Infos(string json)
        {
            return JsonSerializer.Deserialize<GetCallersResponse>(json).CallerInfos;
        }

        [Fact]
        public void RecentCallersAnswersTheLastFiftyAndTheyAreLoadedAgain()
        {
            using (var service = new CallerService())
            {
                // Registers 52 callers. The answer keeps the newest 50, so the first entry is
                // Caller 3 (52 − 50 + 1) and the last has phone 555-52.
                for (int i = 1; i <= 52; i++)
                {
                    service.Register("Caller " + i, "555-" + i);
                }

                List<CallInfo> got = Infos(CallerService.Send("GET", "/recent-callers"));
                Assert.Equal(50, got.Count);
                Assert.Equal("*", CallerService.LastHeaders["Access-Control-Allow-Origin"]);
                Assert.Equal("application/json", CallerService.LastHeaders["Content-Type"]);
                Assert.Equal("Caller 3", got[0].Name);
                Assert.Equal("555-52", got[49].Phone);
                // A request with Number 3 and a body that is not JSON both still get 50 entries.
                // The parse failure is only logged, which the WaitFor below checks.
                Assert.Equal(50, Infos(CallerService.Send("POST", "/recent-callers", "{\"Number\":3}")).Count);
                Assert.Equal(50, Infos(CallerService.Send("POST", "/recent-callers", "not json")).Count);
                Programs.WaitFor(() => service.LogBox.Text.Contains("Failed to parse a request json in HandleGetCallersRequest"));
            }

            // Reload drops the in-memory setting values and reads the stored ones. A new
            // CallerManager then shows that the 50 callers were persisted, in order.
            CallerId.Properties.Settings.Default.Reload();
            var reloaded = new CallerManager(new SimpleLogger(() => true, new TextBox()));
            reloaded.SetUp();
            List<CallInfo> loaded = reloaded.GetRecentCallers(new GetCallersRequest()).CallerInfos;
            Assert.Equal(50, loaded.Count);
            Assert.Equal("Caller 52", loaded[49].Name);
        }

        [Fact]
        public void WaitForCallerAnswersANewerCallAtOnceOrTheNextOne()
        {
            using (var service = new CallerService())
            {
                service.Register("First", "111");
                CallInfo first = JsonSerializer.Deserialize<CallInfo>(CallerService.Send("GET", "/wait-for-caller"));
                Assert.Equal("First", first.Name);
                Assert.Equal("First", JsonSerializer.Deserialize<CallInfo>(
                    CallerService.Send("POST", "/wait-for-caller", "{\"Id\":1}")).Name);

                Assert.Equal("*", CallerService.LastHeaders["Access-Control-Allow-Origin"]);

                // Posting the last caller seen keeps the request open until a newer call arrives.
                // The one-second sleep checks it is still waiting before Second is registered, and
                // the call's result is Second.
                Task<string> waiting = Task.Run(() => CallerService.Send("POST", "/wait-for-caller", JsonSerializer.Serialize(first)));
                Thread.Sleep(1000);
                Assert.False(waiting.IsCompleted);
                service.Register("Second", "222");

                CallInfo second = JsonSerializer.Deserialize<CallInfo>(waiting.Result);
                Assert.Equal("Second", second.Name);
                Assert.Equal("222", second.Phone);
                Assert.NotEqual(first.Id, second.Id);
            }
        }

        [Fact]
        public void ShutdownRunsTheHandlerAndOtherPathsSayHello()
        {
            using (var service = new CallerService())
            {
                // /shutdown answers the same Hello text as any unknown path and runs the handler
                // once. The other path gets no CORS header and does not run the handler again.
                Assert.Equal("Hello GET:/shutdown", CallerService.Send("GET", "/shutdown"));
                Assert.Equal(1, service.Shutdowns);
                Assert.Equal("Hello POST:/other", CallerService.Send("POST", "/other", "x"));
                Assert.Null(CallerService.LastHeaders["Access-Control-Allow-Origin"]);
                Assert.Equal(1, service.Shutdowns);
            }
        }
    }

    public class CallerIdProgramTests
    {
        [Fact]
        public void ASecondStartMakesTheFirstOneQuit()
        {
            // Both processes get the same new HOME folder. Starting the second must make the first
            // exit within 15 seconds, and afterwards the service must still answer.
            string home = Programs.NewFolder();
            var environment = new Dictionary<string, string> { { "HOME", home } };
            string exe = Programs.Exe("CallerId", "CallerId");
            using (var first = Programs.Start(exe, "", environment))
            {
                Programs.WaitFor(() => Answers());
                using (var second = Programs.Start(exe, "", environment))
                {
                    Assert.True(first.WaitForExit(15000), "the first CallerId still runs");
                    Programs.WaitFor(() => Answers());
                    second.Kill();
                }
            }
        }

        /// <summary>
        /// True once something answers /recent-callers with a JSON object. GetResponse throws
        /// WebException when the connection fails or the status is not a success, and that counts
        /// as not answering yet.
        /// </summary>
        private static bool Answers()
        {
            try
            {
                return CallerService.Send("GET", "/recent-callers").StartsWith("{");
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
