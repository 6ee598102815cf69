using System;
using System.Text.RegularExpressions;
using HttpHandlerSpace;
using System.Threading;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net;

using Microsoft.Win32;

namespace JetLoginTool.Engine
{
    /// <summary> Engine for JetLoginTool Application. </summary>
    public class JetEngine : IDisposable
    {
        // login page (any page) external site, try to go here in case network settings change during logon attempts
        private const string EXTERNAL_URL = "www.google.com.au";
        // jet login form fields
        private const string LOGIN_FORM_USERNAME = "username";
        private const string LOGIN_FORM_PASSWORD = "password";
        private const string LOGIN_FORM_HIDDEN = "targeturl";
        private const string LOGIN_FORM_SUBMIT = "submit";
        private const string LOGIN_FORM_SUBMIT_VALUE = "Logon";

        // by associating a handler with this http handler, the cookies "should" be saved across requests
        private readonly HttpHandler myHttpHandler = new HttpHandler() { Timeout = 5000 };

        private readonly AutoResetEvent loginEvent = new AutoResetEvent(false);
        private readonly ManualResetEvent stopWorker = new ManualResetEvent(false);
        private Thread workerThread;
        private readonly WaitHandle[] eventArray;
        private bool isLoggedInToJet;
        private JetSettings mySettings;

        /// <summary> JetEngine Constructor. Registers with the settings and system singletons and starts listening for network events. </summary>
        /// <param name="inSettings"> the settings to use and listen for changes from. </param>
        public JetEngine(JetSettings inSettings)
        {
            // Order matters: the loop in ThreadDoWork stops only when WaitAny returns index 1, the
            // stopWorker event.
            this.eventArray = new WaitHandle[]{loginEvent, stopWorker};

            this.mySettings = inSettings;
            this.mySettings.CredentialsChanged += NotifyWorkerEventHandler;
            this.mySettings.LocationChanged += NotifyWorkerEventHandler;
            this.UsageSession = "";
            this.UsageMonth = "";
            this.UsageRemains = "";
            registerForNetworkEvents();

            // SystemEvents is static, so this subscription keeps the engine reachable until
            // Dispose removes it.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            // Serves only as the lock for forcedLoginRetries.
            this.forcedLoginRetriesSync = new object();
        }

        public JetResponseCodes ResponseCode { get; private set; }

        /// <summary> Static method to compile a response code from the responses text.</summary>
        /// <param name="inResponse"> response text from the jet login service, which has had all html tags removed. </param>
        /// <returns> the JetResponseCodes to which inResponse corresponds. </returns>
        public static JetResponseCodes JetResponseStringToResponseCode(string inResponse)
        {
            // Matching is a case-sensitive substring search. When several phrases occur, the one
            // enumerated last wins. A null response throws.
            Dictionary<string, JetResponseCodes> responses = new Dictionary<string, JetResponseCodes>()
            {
                {"Login Accepted", JetResponseCodes.Success},
                {"Your login is being processed", JetResponseCodes.JetProcessing},
                {"Username or password is incorrect", JetResponseCodes.BadUsernamePassword},
                {"inactive", JetResponseCodes.JetBroken}
            };

            JetResponseCodes foundResponse = JetResponseCodes.UnknownError;

            foreach (string response in responses.Keys)
            {
                if (inResponse.Contains(response))
                {
                    foundResponse = responses[response];
                }
            }

            return foundResponse;
        }

        private void registerForNetworkEvents()
        {
            // The resume handler calls this again, so any earlier subscription is removed first and
            // the engine holds one of each, which Dispose removes.
            NetworkChange.NetworkAddressChanged -= NotifyWorkerEventHandler;
            NetworkChange.NetworkAvailabilityChanged -= NotifyWorkerEventHandler;
            NetworkChange.NetworkAddressChanged += NotifyWorkerEventHandler;
            NetworkChange.NetworkAvailabilityChanged += NotifyWorkerEventHandler;
        }

        /// <summary> Determines if the engine is busy trying to log in or refreshing usage data. </summary>
        public bool IsBusy
        {
            get
            {
                return this.workerThread != null && this.workerThread.IsAlive;
            }
        }

        /// <summary> Gets the quantity of data used this month. </summary>
        public string UsageMonth { get; private set; }

        /// <summary> Gets the quantity of data remaining until the end of the month. </summary>
        public string UsageRemains { get; private set; }

        /// <summary> Gets the quantity of data used in the current session. </summary>
        public string UsageSession { get; private set; }

        private void LogoutFromJet()
        {
            if (this.isLoggedInToJet)
            {
                // Acts only when a login is recorded. Cookies are cleared before the logout
                // request is sent. The request runs asynchronously, and errors starting it are
                // ignored.
                this.myHttpHandler.clearCookies();
                try
                {
                    this.myHttpHandler.getResponseAsyncStart(myHttpHandler.nextRequest(mySettings.CurrentLocation.LogoutUrl), this.LogoutFromJetCallback);
                }
                catch (SystemException) { }
            }
        }

        public void LogoutFromJetCallback(HttpWebResponse response)
        {
            if (response != null) {
                string textResponse = HttpHandler.responseToString(response);
                // The flag is cleared only on this exact reply text.
                if (textResponse == "You have been successfully logged out of the network")
                {
                    this.isLoggedInToJet = false;
                }
            }
        }

        /// <summary> Retrieves usage data from the jet login page. It is expected
        /// that the cookie corresponding to login has already been received. </summary>
        /// <param name="loginIfNeeded"> false when called from a login, which then reports an unreadable usage page as JetBroken. </param>
        private JetResponseCodes LoadRefreshText(bool loginIfNeeded = true)
        {
            // Jet Login text regex's
            // "Used this session: [result]<br>"
            Regex jetUsageSessionRegex = new Regex("Used this session: (.*?)<br>");
            // Lazy groups stop at the first following marker. For example, "Used this session: 1.2
            // GB<br>" yields "1.2 GB".
            Regex jetUsageMonthRegex = new Regex("Used this month: (.*?)<br>");
            Regex jetUsageRemainsRegex = new Regex("You currently have (.*?) remaining");

            // Cleared first so every failure path reports not logged in.
            isLoggedInToJet = false;
            JetResponseCodes resultResponse;

            try
            {
                // gets the usage url's response
                string responseText = HttpHandler.responseToString(myHttpHandler.getResponse(myHttpHandler.nextRequest(mySettings.CurrentLocation.JetPopupTextUrl)));
                if (responseText.Contains("No cookie provided, cannot process request"))
                {
                    // if the above occured, we have already logged in then logged out. Attempt another login.
                    myHttpHandler.clearCookies();

                    resultResponse = loginIfNeeded ? LoginToJet() : JetResponseCodes.JetBroken;
                }
                else
                {
                    // The three usage values are replaced together only when all captures are
                    // non-empty. Otherwise the previous values remain and, unless called from a
                    // login, a fresh login is tried.
                    Match sessionMatch = jetUsageSessionRegex.Match(responseText);
                    Match monthMatch = jetUsageMonthRegex.Match(responseText);
                    Match remainsMatch = jetUsageRemainsRegex.Match(responseText);

                    // If no error and correct number of matches for each textbox
                    if (sessionMatch.Success && monthMatch.Success && remainsMatch.Success &&
                    sessionMatch.Groups[1].Length > 0 && monthMatch.Groups[1].Length > 0 &&
                    remainsMatch.Groups[1].Length > 0)
                    {
                        UsageSession = sessionMatch.Groups[1].Value;
                        UsageMonth = monthMatch.Groups[1].Value;
                        UsageRemains = remainsMatch.Groups[1].Value;
                        
                        resultResponse = JetResponseCodes.Success;
                        isLoggedInToJet = true;
                    }
                    else
                    {
                        // LoginToJet calls back into this method after a successful login, with
                        // loginIfNeeded false so that the two do not call each other again.
                        if (!this.stopWorker.WaitOne(0))
                        {
                            resultResponse = loginIfNeeded ? LoginToJet() : JetResponseCodes.JetBroken;
                        }
                        else
                        {
                            resultResponse = JetResponseCodes.UserRequestedStop;
                        }
                    }
                }
            }
            catch (WebException)
            {
                resultResponse = JetResponseCodes.NetworkError;
            }
            catch (Exception)
            {
                resultResponse = JetResponseCodes.UnknownError;
            }

            return resultResponse;
        }

        private bool CanLoadInternalNetwork()
        {
            bool canLoads = false;
            try
            {
                HttpWebRequest req;
                myHttpHandler.getResponse(req = myHttpHandler.nextRequest(this.mySettings.CurrentLocation.InternalUrl)).Close();
                if (req.Address.AbsoluteUri.TrimEnd('/', '\\', '#', '?') == this.mySettings.CurrentLocation.InternalUrl.TrimEnd('/', '\\', '#', '?') && req.HaveResponse)
                {
                    canLoads = true;
                }
            }
            catch (WebException) { }
            return canLoads;
        }

        private bool CanLoadExternalNetwork()
        {
            bool canLoads = false;
            try
            {
                if (SocketHandler.CanHttpConnect(EXTERNAL_URL))
                {
                    canLoads = true;
                }
            }
            catch (SystemException) {}
            return canLoads;
        }

        private JetResponseCodes LoginToJet()
        {
            this.isLoggedInToJet = false;
            JetResponseCodes resultResponse;
            // post data for jet login page
            Dictionary<String, String> loginFormElements = new Dictionary<string, string>()
                {{LOGIN_FORM_HIDDEN, "" },
                {LOGIN_FORM_USERNAME,  mySettings.Username},
                {LOGIN_FORM_PASSWORD,  mySettings.PlainPassword},
                {LOGIN_FORM_SUBMIT,  LOGIN_FORM_SUBMIT_VALUE}};

            try
            {
                string responseText = HttpHandler.responseToString(myHttpHandler.getResponse(myHttpHandler.nextRequest(mySettings.CurrentLocation.JetLoginUrl, loginFormElements)));

                // A successful login goes straight on to read usage data unless a stop was
                // requested. Any reply not recognised below is treated as JetBroken.
                if (responseText.Contains("Login Accepted"))
                {
                    isLoggedInToJet = true;

                    if (this.stopWorker.WaitOne(0))
                    {
                        resultResponse = JetResponseCodes.UserRequestedStop;
                    }
                    else
                    {
                        resultResponse = LoadRefreshText(false);
                    }
                }
                else if (responseText.Contains("Username or password is incorrect"))
                {
                    resultResponse = JetResponseCodes.BadUsernamePassword;
                }
                else if (responseText.IndexOf("Your Login is Being Processed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    resultResponse = JetResponseCodes.JetProcessing;
                }
                else
                {
                    resultResponse = JetResponseCodes.JetBroken;
                }
            }
            catch (WebException)
            {
                resultResponse = JetResponseCodes.NetworkError;
            }
            catch (Exception)
            {
                resultResponse = JetResponseCodes.UnknownError;
            }

            return resultResponse;
        }

        private void NotifyWorker()
        {
            // Caps pending forced logins at 2 so bursts of events collapse. After stopAutoLogin
            // the counter sits near int.MinValue, so increments here never make it positive.
            lock (this.forcedLoginRetriesSync)
            {
                if (this.forcedLoginRetries < 2)
                {
                    this.forcedLoginRetries++;
                }
            }
            loginEvent.Set();
        }

        /// <summary>
        /// Starts the worker only if none is alive and returns whether it did. A count of 1 makes
        /// the first pass a forced login. The background thread does not keep the process alive.
        /// </summary>
        public bool startAutoLogin()
        {
            bool success = false;
            if (this.workerThread == null || !this.workerThread.IsAlive)
            {
                ResponseCode = JetResponseCodes.None;
                this.stopWorker.Reset();
                this.loginEvent.Reset();
                isLoggedInToJet = false;
                forcedLoginRetries = 1;

                this.workerThread = new Thread(this.ThreadDoWork) { IsBackground = true };

                this.workerThread.Start();
                success = true;
            }
            return success;
        }

        public void stopAutoLogin()
        {
            lock (this.forcedLoginRetriesSync)
            {
                // int.MinValue keeps the counter negative. That disables forced passes and makes
                // the loop condition fall through to WaitAny, where the already-set stop event
                // ends the loop.
                this.forcedLoginRetries = int.MinValue;
            }
            this.stopWorker.Set();
            this.LogoutFromJet();
        }

        private void NotifyWorkerEventHandler(object sender, EventArgs e)
        {
            NotifyWorker();
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // if resuming from standby, start listening for network events again
            if (e.Mode == PowerModes.Resume)
            {
                registerForNetworkEvents();
                NotifyWorker();
            }
        }

        private readonly object forcedLoginRetriesSync;
        private int forcedLoginRetries;

        // the main work function of the thread
        private void ThreadDoWork()
        {
            // login sleeps for 5 minutes every time it logs in successfully
            int tryAgainSleepMilliseconds = 300000;
            // Each pass consumes one pending forced login, if any, and tries the login first.
            // Otherwise it probes the external site, then the internal one.
            do
            {
                // determine if we are making a forced attempt
                bool forced = false;
                lock (this.forcedLoginRetriesSync)
                {
                    if (this.forcedLoginRetries > 0)
                    {
                        this.forcedLoginRetries--;
                        forced = true;
                        // Reset so a signal already counted here does not also wake the next wait.
                        this.loginEvent.Reset();
                    }
                }

                var response = ResponseCode;
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    // if there's no network, we can't possibly do any work
                    RaiseProcessingStarted();

                    // if we are forcing a retry, do actual login first
                    if (forced)
                    {
                        response = LoginToJet();
                    }

                    // if we're not forcing a retry, or a forced login fails, check the networks
                    if (!forced || !this.isLoggedInToJet)
                    {
                        // try to connect to the internet
                        if (CanLoadExternalNetwork())
                        {
                            // load jet
                            response = LoadRefreshText();
                            // The detailed code from LoadRefreshText is replaced by Success or
                            // InternetOkNotLoggedIn. A BadUsernamePassword from this path
                            // therefore does not end the loop.
                            if (isLoggedInToJet)
                            {
                                response = JetResponseCodes.Success;
                            }
                            else
                            {
                                response = JetResponseCodes.InternetOkNotLoggedIn;
                            }
                        }
                        // try to connect to an internal site
                        else if (CanLoadInternalNetwork())
                        {
                            // try to login to jet
                            response = LoginToJet();
                        }
                        // no networks available, wait till everything's up, something needs to change
                        else
                        {
                            response = JetResponseCodes.WaitingForNetwork;
                        }
                    }
                    RaiseProcessingCompleted();
                }
                else
                {
                    response = JetResponseCodes.WaitingForNetwork;
                }

                // update response code if it's changed
                if (response != ResponseCode)
                {
                    ResponseCode = response;
                    RaiseResponseCodeChangedOccured();
                }

                //sleep for a minute for most responses, 5mins after successful login or while waiting for a network, 2secs after a network fails
                switch (response) {
                    case JetResponseCodes.Success:
                        tryAgainSleepMilliseconds = 300000;
                        break;
                    case JetResponseCodes.NetworkError:
                        tryAgainSleepMilliseconds = 2000;
                        // A forced attempt that hit a network error gives its retry back after the
                        // 2-second wait, unless a stop is requested during it.
                        if (forced && !this.stopWorker.WaitOne(tryAgainSleepMilliseconds))
                        {
                            lock (this.forcedLoginRetriesSync)
                            {
                                this.forcedLoginRetries++;
                            }
                        }
                        break;
                    case JetResponseCodes.WaitingForNetwork:
                        tryAgainSleepMilliseconds = 300000;
                        break;
                    default:
                        tryAgainSleepMilliseconds = 60000;
                        break;
                }

            // loop until fatal error occurs or we've stopped everything from the service, we've received work, or the timeout has occurred.
            } while (ResponseCode != JetResponseCodes.BadUsernamePassword && ResponseCode != JetResponseCodes.UnknownError && (this.forcedLoginRetries > 0 || WaitHandle.WaitAny(eventArray, tryAgainSleepMilliseconds) != 1));
            // Reached after BadUsernamePassword or UnknownError, or when stopWorker is signalled
            // during the wait. A timeout or loginEvent (index 0) starts another pass instead.
            RaiseJetEngineHalted();
        }

        ///////////////////////////////////
        // EVENTS

        public event EventHandler ResponseCodeChanged;

        private void RaiseResponseCodeChangedOccured()
        {
            if (ResponseCodeChanged != null)
            {
                // Handlers run on a thread-pool thread, not the UI thread.
                ThreadPool.QueueUserWorkItem(state => ResponseCodeChanged?.Invoke(this, new EventArgs()));
            }
        }

        public event EventHandler JetEngineHalted;

        private void RaiseJetEngineHalted()
        {
            if (JetEngineHalted != null)
            {
                ThreadPool.QueueUserWorkItem(state => JetEngineHalted?.Invoke(this, new EventArgs()));
            }
        }

        public event EventHandler ProcessingStarted;

        private void RaiseProcessingStarted()
        {
            if (ProcessingStarted != null)
            {
                ThreadPool.QueueUserWorkItem(state => ProcessingStarted?.Invoke(this, new EventArgs()));
            }
        }

        public event EventHandler ProcessingCompleted;

        private void RaiseProcessingCompleted()
        {
            if (ProcessingCompleted != null)
            {
                ThreadPool.QueueUserWorkItem(state => ProcessingCompleted?.Invoke(this, new EventArgs()));
            }
        }

        void IDisposable.Dispose()
        {
            // Signals the worker to stop and removes the static power-mode and network subscriptions.
            this.stopWorker.Set();
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            NetworkChange.NetworkAddressChanged -= NotifyWorkerEventHandler;
            NetworkChange.NetworkAvailabilityChanged -= NotifyWorkerEventHandler;
        }
    }
}
