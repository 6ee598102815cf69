// STAND-IN: a small local replacement for a network's Jet login service, which can't be had
// here. It serves one account on the port that src/locations.xml names, for every location in
// that file, and answers only what JetEngine sends and reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace JetLoginService
{
    /// <summary> Serves login, usage, logout and plain pages for one account. </summary>
    public class JetLoginService
    {
        /// <summary> Where src/locations.xml points every location. </summary>
        public const string PREFIX = "http://127.0.0.1:8089/";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly string username;
        private readonly string password;
        private readonly long quota;
        private readonly TextWriter log;
        private long servedThisMonth;

        private class Session
        {
            public string Address;
            public long Served;
        }

        /// <summary> Starts the stand-in as `USERNAME PASSWORD [QUOTA]` and serves until the process is ended. </summary>
        public static void Main(string[] args)
        {
            new JetLoginService(args[0], args[1], args.Length > 2 ? long.Parse(args[2]) : 10000000, Console.Out).Start();
            Console.WriteLine("Jet login stand-in listening on {0}", PREFIX);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <param name="log"> where one line is written for each request. </param>
        public JetLoginService(string username, string password, long quota, TextWriter log)
        {
            this.username = username;
            this.password = password;
            this.quota = quota;
            this.log = log;
            this.listener.Prefixes.Add(PREFIX);
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(this.serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    // the listener was stopped
                    return;
                }
                this.answer(context);
            }
        }

        private void answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string address = context.Request.RemoteEndPoint.Address.ToString();
            Cookie cookie = context.Request.Cookies["session"];
            Session session = null;
            if (cookie != null)
            {
                this.sessions.TryGetValue(cookie.Value, out session);
            }
            string page;
            string result;

            if (context.Request.HttpMethod == "POST" && path.EndsWith("/login"))
            {
                Dictionary<string, string> form = new Dictionary<string, string>();
                foreach (string pair in new StreamReader(context.Request.InputStream).ReadToEnd().Split('&'))
                {
                    string[] parts = pair.Split('=');
                    form[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
                }
                string user;
                string pass;
                if (form.TryGetValue("username", out user) && form.TryGetValue("password", out pass) && user == this.username && pass == this.password)
                {
                    string id = Guid.NewGuid().ToString("N");
                    session = new Session() { Address = address };
                    this.sessions[id] = session;
                    context.Response.SetCookie(new Cookie("session", id, "/"));
                    result = "Login Accepted";
                }
                else
                {
                    session = null;
                    result = "Username or password is incorrect";
                }
                page = "<html><body><p>" + result + "</p></body></html>";
            }
            else if (path.EndsWith("/usage"))
            {
                if (session == null)
                {
                    result = "No cookie provided, cannot process request";
                    page = result;
                }
                else
                {
                    result = string.Format("session {0} bytes, month {1} bytes, remaining {2} bytes", session.Served, this.servedThisMonth, this.quota - this.servedThisMonth);
                    page = string.Format("<html><body>Used this session: {0} bytes<br>Used this month: {1} bytes<br>You currently have {2} bytes remaining</body></html>", session.Served, this.servedThisMonth, this.quota - this.servedThisMonth);
                }
            }
            else if (path.EndsWith("/logout"))
            {
                int ended = 0;
                foreach (KeyValuePair<string, Session> entry in new List<KeyValuePair<string, Session>>(this.sessions))
                {
                    if (entry.Value.Address == address)
                    {
                        this.sessions.Remove(entry.Key);
                        ended++;
                    }
                }
                result = string.Format("logged out, {0} session(s) ended", ended);
                page = "You have been successfully logged out of the network";
            }
            else
            {
                result = "plain page";
                page = "<html><body>Jet login service</body></html>";
            }

            this.log.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, path, result);
            byte[] body = Encoding.UTF8.GetBytes(page);
            context.Response.ContentType = "text/html";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            if (session != null)
            {
                session.Served += body.Length;
                this.servedThisMonth += body.Length;
            }
        }
    }
}
