/*
 * Builds HttpWebRequest objects for GET and form-encoded POST calls, and reads their responses as
 * trimmed text or raw bytes. Parameters can be a string dictionary or any object, which is
 * flattened through a JSON round trip and then URL-encoded into a query string. Every request
 * takes its timeout from the shared static httpWebRequestTimeout, so it must be set first. When
 * ProxyCredentials.ProxyAuthType is non-empty, the request skips caching and uses the default
 * proxy with the ProxyCredentials user. The POST builder writes its body before returning, and the
 * caller then fetches the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Lorveren.Importer
{
    public static class WebRequestExtensions
    {
        /// <summary>
        /// The value is in milliseconds, because it is assigned directly to HttpWebRequest.Timeout.
        /// </summary>
        public static int httpWebRequestTimeout;

        /// <summary>
        /// Json.NET serializes the public properties and reads them back as strings, so numbers and
        /// booleans become their text. For example, new { id = 5, name = "a b" } yields id "5" and
        /// name "a b". Nested objects or arrays fail to deserialize into strings and throw.
        /// </summary>
        public static IDictionary<string, string> ConvertObjectToDictionary(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            return JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(value));
        }

        public static string BuildQueryString(IDictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            var builder = new List<string>();

            foreach (var item in parameters)
            {
                // Keys are trimmed, and blank keys are dropped, while values are not trimmed. A
                // null value is sent as an empty string, so the pair above becomes
                // "id=5&name=a+b", because UrlEncode turns the space into +.
                var key = item.Key.Trim();

                if (!string.IsNullOrEmpty(key))
                {
                    var parameter = string.Format("{0}={1}", System.Web.HttpUtility.UrlEncode(key), System.Web.HttpUtility.UrlEncode(item.Value ?? string.Empty));

                    builder.Add(parameter);
                }
            }

            // An empty dictionary, or one with only blank keys, gives an empty string, and callers
            // take that to mean no parameters.
            return string.Join("&", builder.ToArray());
        }

        public static HttpWebRequest CreateGetRequest(this Uri requestUri, IDictionary<string, string> parameters = null, IEnumerable<Cookie> cookies = null)
        {
            if (requestUri == null)
            {
                throw new ArgumentNullException("requestUri");
            }

            string queryString = null;

            if (parameters != null)
            {
                if (!string.IsNullOrEmpty(queryString = BuildQueryString(parameters)))
                {
                    // The query goes after '&' when the original URI text already contains '?',
                    // and after '?' otherwise. For example, "list?page=1" plus "q=x" becomes
                    // "list?page=1&q=x".
                    requestUri = new Uri(string.Format(requestUri.OriginalString.IndexOf('?') != -1 ? "{0}&{1}" : "{0}?{1}", requestUri.OriginalString, queryString));
                }
            }

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            // Cookieでセッションを維持するように指定
            httpWebRequest.CookieContainer = new CookieContainer();
            // メソッドをGETに設定する。
            httpWebRequest.Method = "GET";
            //Send通信のタイムアウト設定
            httpWebRequest.Timeout = httpWebRequestTimeout;
            // プロキシの資格情報を設定
            if (!string.IsNullOrEmpty(ProxyCredentials.ProxyAuthType))
            {
                //キャッシングを行わない
                httpWebRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                httpWebRequest.Proxy = GetProxy();
            }
            // Cookieを設定
            if (cookies != null)
            {
                foreach (var cookie in cookies)
                {
                    // CookieContainer.Add(Cookie) needs a domain, so each cookie is assigned the
                    // request host. This changes the caller's Cookie objects themselves.
                    cookie.Domain = requestUri.Host;
                    httpWebRequest.CookieContainer.Add(cookie);
                }
            }

            // This logs when the request is built. A GET request actually goes out only when the
            // caller asks for its response.
            Trace.TraceInformation("HTTP request: Send GET request.");

            return httpWebRequest;
        }

        /// <summary>
        /// A null object means no parameters, and a non-null object is flattened through
        /// ConvertObjectToDictionary before the dictionary overload does the work.
        /// </summary>
        public static HttpWebRequest CreateGetRequest(this Uri requestUri, object parameter, IEnumerable<Cookie> cookies = null)
        {
            var arguments = parameter != null ? ConvertObjectToDictionary(parameter) : null;

            return CreateGetRequest(requestUri, arguments, cookies);
        }

        public static HttpWebRequest CreatePostRequest(this Uri requestUri, IDictionary<string, string> parameters = null, IEnumerable<Cookie> cookies = null, string userAgent = null)
        {
            if (requestUri == null)
            {
                throw new ArgumentNullException("requestUri");
            }

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            // Cookieでセッションを維持するように指定
            httpWebRequest.CookieContainer = new CookieContainer();
            // メソッドをPOSTに設定する。
            httpWebRequest.Method = "POST";
            //Send通信のタイムアウト設定
            httpWebRequest.Timeout = httpWebRequestTimeout;
            // The User-Agent header is set only when a non-empty value is passed, and the
            // framework default applies otherwise.
            if (!string.IsNullOrEmpty(userAgent))
            {
                httpWebRequest.UserAgent = userAgent;
            }
            // プロキシの資格情報を設定
            if (!string.IsNullOrEmpty(ProxyCredentials.ProxyAuthType))
            {
                //キャッシングを行わない
                httpWebRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                httpWebRequest.Proxy = GetProxy();
            }

            // The form content type is set even when no body is written below.
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";

            // Cookieを設定
            if (cookies != null)
            {
                foreach (var cookie in cookies)
                {
                    cookie.Domain = requestUri.Host;
                    httpWebRequest.CookieContainer.Add(cookie);
                }
            }

            // POST情報の設定
            string queryString = null;
            if (parameters != null)
            {
                // A body is written only for a non-empty query string. Otherwise the POST goes out
                // with no ContentLength set here.
                if (!string.IsNullOrEmpty(queryString = BuildQueryString(parameters)))
                {
                    // UrlEncode output is ASCII, so the UTF-8 byte count equals the string length.
                    // ContentLength must still be set before GetRequestStream is called.
                    byte[] encodedBytes = UTF8Encoding.UTF8.GetBytes(queryString);
                    Stream requestStream = null;

                    try
                    {
                        // リクエストストリームの作成
                        httpWebRequest.ContentLength = encodedBytes.Length;
                        // GetRequestStream opens the connection, so a network failure can already
                        // surface here, inside CreatePostRequest.
                        requestStream = httpWebRequest.GetRequestStream();

                        // リクエストストリームに送信パラメータを書き込み
                        requestStream.Write(encodedBytes, 0, encodedBytes.Length);
                    }
                    finally
                    {
                        // Closing the stream completes the body, and the finally block ensures the
                        // stream is closed even if Write throws.
                        if (requestStream != null)
                        {
                            requestStream.Close();
                        }
                    }
                }
            }

            Trace.TraceInformation("HTTP request: Send POST request.");

            return httpWebRequest;
        }

        public static HttpWebRequest CreatePostRequest(this Uri requestUri, object parameter, IEnumerable<Cookie> cookies = null, string userAgent = null)
        {
            var arguments = parameter != null ? ConvertObjectToDictionary(parameter) : null;

            return CreatePostRequest(requestUri, arguments, cookies, userAgent);
        }

        public static string ReadStringToEnd(this WebResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                // StreamReader decodes as UTF-8 unless a byte order mark says otherwise. Leading
                // and trailing whitespace is removed from the result.
                return reader.ReadToEnd().Trim();
            }
        }

        public static byte[] ReadBinaryToEnd(this WebResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            using (var buffer = new MemoryStream())
            using (var stream = response.GetResponseStream())
            {
                // The loop reads 10 KB chunks until Read returns 0 at the end of the stream. Read
                // may return fewer bytes than requested, so only readSize bytes are copied each
                // time.
                var chunk = new byte[10 * 1024]; // 10K bytes
                while (true)
                {
                    var readSize = stream.Read(chunk, 0, chunk.Length);
                    if (readSize == 0)
                    {
                        break;
                    }
                    buffer.Write(chunk, 0, readSize);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Credentials are set on the shared WebRequest.DefaultWebProxy instance itself, so they
        /// also apply to other requests that use that proxy. The domain is passed only when
        /// ProxyCredentials.Domain is non-empty.
        /// </summary>
        public static IWebProxy GetProxy()
        {
            // プロキシ情報の取得
            System.Net.IWebProxy proxy = WebRequest.DefaultWebProxy;
            NetworkCredential credential;

            // プロキシ情報の設定
            if (string.IsNullOrEmpty(ProxyCredentials.Domain))
            {
                credential = new NetworkCredential(ProxyCredentials.UserName, ProxyCredentials.Password);
            }
            else
            {
                credential = new NetworkCredential(ProxyCredentials.UserName, ProxyCredentials.Password, ProxyCredentials.Domain);
            }
            proxy.Credentials = credential;

            return proxy;
        }
    }
}
