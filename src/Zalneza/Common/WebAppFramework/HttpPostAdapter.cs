/*
 * Collects the parts of one HTTP request (form parameters, headers, an optional raw body and the
 * method), then Post builds the request, sends it and returns the reply body. For GET and DELETE
 * the form parameters go into the query string. Other methods send the raw body if one was set,
 * and the url-encoded form otherwise. Everything set stays in place across Post calls until Clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// Sends an HTTP request (POST by default) with form parameters or a raw body and returns
    /// the reply's body.
    /// </summary>
    public class HttpPostAdapter
    {
        private readonly string url;
        private readonly List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// POST unless SetHttpMethod names another method.
        /// </summary>
        private string method = "POST";
        private string rawContentType;
        private string rawContent;
        /// <summary>
        /// Post sets this only on failure and never resets it, so after a success it can still hold
        /// an earlier error; Clear empties it.
        /// </summary>
        private string lastError = string.Empty;

        public HttpPostAdapter(string url)
        {
            this.url = url;
        }

        public void AppendPostParameter(string name, string value)
        {
            parameters.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AppendHttpHeader(string name, string value)
        {
            // Name and value are trimmed, so a null name or value throws NullReferenceException.
            headers.Add(new KeyValuePair<string, string>(name.Trim(), value.Trim()));
        }

        public void InsertRawPostData(string contentType, string content)
        {
            rawContentType = contentType;
            rawContent = content;
        }

        public void SetHttpMethod(string method)
        {
            // Upper-casing lets "get" or "delete" match the bodyless check in Post. A null or
            // empty method keeps the current one.
            if (!string.IsNullOrEmpty(method)) { this.method = method.ToUpper(); }
        }

        public string AccquireLastError()
        {
            return lastError;
        }

        public void Clear()
        {
            parameters.Clear();
            headers.Clear();
            rawContentType = null;
            rawContent = null;
            lastError = string.Empty;
        }

        /// <summary>
        /// Returns the reply's body, or null with AccquireLastError telling why.
        /// </summary>
        public string Post()
        {
            // For example, (a, "1 2") and (b, null) give "a=1+2&b=".
            string form = string.Join("&", parameters.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value ?? string.Empty)));
            bool bodyless = method == "GET" || method == "DELETE";
            string target = bodyless && form.Length > 0 ? url + (url.Contains("?") ? "&" : "?") + form : url;
            // Creating the request and setting its headers happen outside the try, so their
            // exceptions reach the caller instead of lastError.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
            request.Method = method;
            foreach (KeyValuePair<string, string> header in headers) {
                // The indexer replaces a value, so when a header name is added twice the last
                // value is the one sent.
                request.Headers[header.Key] = header.Value;
            }
            try {
                if (!bodyless) {
                    // A raw body takes precedence; the form parameters are then not sent.
                    string body = rawContent ?? form;
                    // A raw body given with a null content type leaves ContentType null.
                    request.ContentType = rawContent != null ? rawContentType : "application/x-www-form-urlencoded";
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException exception) {
                // GetResponse also throws WebException on error statuses. The message is kept, the
                // response body is not read, and null is returned.
                lastError = exception.Message;
                return null;
            }
        }
    }
}
