using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JetLoginTool.Engine;
using Xunit;

// The settings file and the stand-in's port are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JetLoginTool.Tests
{
    /// <summary> Runs the engine against the stand-in Jet login service of stubs/, one at a time on its port. </summary>
    public class JetEngineTests : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter serviceLog;
        private readonly ManualResetEvent halted = new ManualResetEvent(false);
        private JetLoginService.JetLoginService service;
        private JetSettings settings;
        private JetEngine engine;
        private int halts;

        public JetEngineTests()
        {
            // The service writes from its own thread, so its log goes through this wrapper. The
            // wrapper's methods lock on the wrapper itself.
            this.serviceLog = TextWriter.Synchronized(this.log);
        }

        private void startService()
        {
            this.service = new JetLoginService.JetLoginService("alice", "secret", 10000000, this.serviceLog);
            this.service.Start();
        }

        private void startEngine(string password, Action<Location> changeLocation = null)
        {
            // The settings file is shared, so each test sets the location, user and password it
            // needs.
            this.settings = JetSettings.loadSettings();
            this.settings.LocationName = "Campus";
            this.settings.Username = "alice";
            // Password holds the protected form, so a plain password is passed through
            // EncryptString first.
            this.settings.Password = EncryptionHandler.EncryptString(password);
            // Lets a test point the current location at other URLs before the engine is created
            // from these settings.
            changeLocation?.Invoke(this.settings.CurrentLocation);
            this.engine = new JetEngine(this.settings);
            // two handlers, as a window and a tray icon would subscribe
            this.engine.JetEngineHalted += (sender, e) => this.halted.Set();
            // Counts halts across threads so a test can check the event fired exactly once.
            this.engine.JetEngineHalted += (sender, e) => Interlocked.Increment(ref this.halts);
            this.engine.startAutoLogin();
        }

        private string serviceLines()
        {
            // Locks the same wrapper the service writes through, so reading the StringWriter does
            // not overlap a write.
            lock (this.serviceLog)
            {
                return this.log.ToString();
            }
        }

        private int serviceLineCount(string line)
        {
            // Counts whole log lines equal to the given line. For example, three plain-page
            // requests to /campus/ give 3.
            return this.serviceLines().Split(new[] { Environment.NewLine }, StringSplitOptions.None).Count(l => l == line);
        }

        private static void waitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms for up to 20 s, then asserts once more, so a condition still false
            // at the timeout fails the test.
            while (!condition() && watch.ElapsedMilliseconds < 20000)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            this.engine.stopAutoLogin();
            ((IDisposable)this.engine).Dispose();
            // NoReachableServiceWaitsForNetwork starts no service, so there is none to stop.
            if (this.service != null)
            {
                this.service.Stop();
            }
        }

        [Fact]
        public void LogsInReadsUsageAndLogsOutOnStop()
        {
            this.startService();
            this.startEngine("secret");
            waitFor(() => this.engine.ResponseCode == JetResponseCodes.Success);
            // Requires the engine's three usage values to appear exactly as the figures the
            // service logged for its usage page.
            Assert.Contains(string.Format("GET /campus/usage -> session {0}, month {1}, remaining {2}", this.engine.UsageSession, this.engine.UsageMonth, this.engine.UsageRemains), this.serviceLines());

            this.engine.stopAutoLogin();
            Assert.True(this.halted.WaitOne(10000));
            // Waits for the logout line rather than asserting at once, since that line may be
            // written after the halt is signalled.
            waitFor(() => this.serviceLines().Contains("GET /campus/logout -> logged out, 1 session(s) ended"));
        }

        [Fact]
        public void WrongPasswordHaltsTheEngine()
        {
            this.startService();
            this.startEngine("wrong");
            Assert.True(this.halted.WaitOne(20000));
            Assert.Equal(JetResponseCodes.BadUsernamePassword, this.engine.ResponseCode);
            // Both halt handlers ran, and the count of 1 shows the engine raised JetEngineHalted
            // only once for the rejected login.
            waitFor(() => this.halts == 1);
        }

        [Fact]
        public void AnAcceptedLoginWithAnUnreadableUsagePageIsJetBroken()
        {
            this.startService();
            // Points the usage page at the internal page, so the login is accepted but the usage
            // text never matches.
            this.startEngine("secret", location => location.JetPopupTextUrl = location.InternalUrl);
            waitFor(() => this.engine.ResponseCode == JetResponseCodes.JetBroken);
            Assert.Equal(2, this.serviceLineCount("POST /campus/login -> Login Accepted"));
        }

        [Fact]
        public void AForcedLoginThatHitsANetworkErrorIsRetriedEveryTwoSeconds()
        {
            this.startService();
            Stopwatch watch = Stopwatch.StartNew();
            // nothing listens on port 1, while the internal page answers
            this.startEngine("secret", location => location.JetLoginUrl = "http://127.0.0.1:1/login");
            // Retries every two seconds put the third internal-page check near 4 s, hence the 3500
            // ms lower bound below.
            waitFor(() => this.serviceLineCount("GET /campus/ -> plain page") == 3);
            Assert.True(watch.ElapsedMilliseconds > 3500);
            Assert.Equal(JetResponseCodes.NetworkError, this.engine.ResponseCode);
        }

        [Fact]
        public void NoReachableServiceWaitsForNetwork()
        {
            this.startEngine("secret");
            waitFor(() => this.engine.ResponseCode == JetResponseCodes.WaitingForNetwork);
        }

        [Fact]
        public void PickingALocationLogsInThere()
        {
            this.startService();
            this.startEngine("secret");
            waitFor(() => this.engine.ResponseCode == JetResponseCodes.Success);
            // Changes the location on the same settings object the running engine was built with.
            this.settings.LocationName = "City";
            waitFor(() => this.serviceLines().Contains("POST /city/login -> Login Accepted"));
        }
    }

    public class JetResponseCodeTests
    {
        /// <summary>
        /// "&lt;p&gt;Login Accepted&lt;/p&gt;" gives Success, while "login accepted" in lower case
        /// gives UnknownError and accepted text followed by more words gives JetBroken.
        /// </summary>
        [Theory]
        [InlineData("<p>Login Accepted</p>", JetResponseCodes.Success)]
        [InlineData("Your login is being processed", JetResponseCodes.JetProcessing)]
        [InlineData("Username or password is incorrect", JetResponseCodes.BadUsernamePassword)]
        [InlineData("Login Accepted, account inactive", JetResponseCodes.JetBroken)]
        [InlineData("login accepted", JetResponseCodes.UnknownError)]
        public void ResponseTextsAreClassified(string text, JetResponseCodes expected)
        {
            Assert.Equal(expected, JetEngine.JetResponseStringToResponseCode(text));
        }
    }
}
