using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace HttpHandlerSpace
{
    /// <summary> Makes http requests that share one set of cookies. </summary>
    public class HttpHandler
    {
        private CookieContainer cookies = new CookieContainer();

        /// <summary> Time in milliseconds each request may take. </summary>
        public int Timeout { get; set; }

        /// <summary> Forgets every cookie received so far. </summary>
        public void clearCookies()
        {
            this.cookies = new CookieContainer();
        }

        /// <summary> Makes a GET request for the url. </summary>
        public HttpWebRequest nextRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = this.cookies;
            request.Timeout = this.Timeout;
            return request;
        }

        /// <summary> Makes a POST request for the url whose body is the form-URL-encoded fields. </summary>
        public HttpWebRequest nextRequest(string url, Dictionary<string, string> fields)
        {
            HttpWebRequest request = this.nextRequest(url);
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> field in fields)
            {
                pairs.Add(WebUtility.UrlEncode(field.Key) + "=" + WebUtility.UrlEncode(field.Value));
            }
            byte[] body = Encoding.UTF8.GetBytes(string.Join("&", pairs));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            return request;
        }

        /// <summary> Sends the request and waits for its response. A failure throws a WebException. </summary>
        public HttpWebResponse getResponse(HttpWebRequest request)
        {
            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// Sends the request on a thread of its own and calls back with its response, or with null
        /// when it fails. The thread keeps the process alive until the request has had its time.
        /// </summary>
        public void getResponseAsyncStart(HttpWebRequest request, Action<HttpWebResponse> callback)
        {
            new Thread(() =>
            {
                HttpWebResponse response = null;
                try
                {
                    response = this.getResponse(request);
                }
                catch (WebException)
                {
                }
                callback(response);
            }).Start();
        }

        /// <summary> Reads the whole body of the response as text and closes the response. </summary>
        public static string responseToString(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string text = reader.ReadToEnd();
                response.Close();
                return text;
            }
        }
    }
}
