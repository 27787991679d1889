/*
 * Sends one HTTP request per call and hands back the response. Overloads can add Basic or Bearer
 * authorization and take the body either as ready HttpContent or as a JSON string. Each overload
 * builds a fresh HttpClient and sets its authorization header. It then routes to
 * ExecuteHttpClientPostRequest when the method is POST and to ExecuteHttpClientGetRequest
 * otherwise. GetResultAsString and GetResultAsStream read a response body. Every method opens a
 * trace frame through GetTrace, records its arguments on entry and its return value before
 * returning, and all frames share one trace source, instance id and creation time.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DalviVio.My.Web
{
    public class Helpers
    {
        #region Methods (11)

        /// <summary>
        /// One trace source shared by every call in this class; listeners and configuration pick up
        /// these traces by this name.
        /// </summary>
        private static readonly System.Diagnostics.TraceSource MyTraceSource = new System.Diagnostics.TraceSource("DalviVio.My.Web.Helpers");

        /// <summary>
        /// Generated once, when the static fields are initialized, as 32 hex digits with no
        /// hyphens, and passed to every trace frame so traces from this class can be grouped
        /// together.
        /// </summary>
        private static readonly string ClassInstanceId = System.Guid.NewGuid().ToString("N");

        /// <summary>
        /// Local time of that same static initialization, also passed to every frame.
        /// </summary>
        private static readonly System.DateTime ClassInstanceCreatedAt = System.DateTime.Now;

        /// <summary>
        /// Sends with no authorization header; httpContent is passed on unchanged and used only for
        /// POST.
        /// </summary>
        public static HttpResponseMessage GetHttpResponseMessage(string apiUri, HttpMethod httpMethod, HttpContent httpContent = null)
        {
            // The arguments go to the trace frame as name and value pairs so TraceEnter can record
            // them.
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                 = GetTrace("GetHttpResponseMessage", new List<KeyValuePair<string, object>> {
                        new KeyValuePair<string, object>(@"apiUri", apiUri),
                        new KeyValuePair<string, object>(@"httpMethod", httpMethod),
                        new KeyValuePair<string, object>(@"httpContent", httpContent)});
            stackFrame.TraceEnter();
            // A new client is made for each call and disposed when the using block ends.
            using (HttpClient httpClient = new HttpClient())
            {
                HttpResponseMessage httpResponseMessage;
                // Only POST takes the body; any other method, such as PUT or DELETE, is sent as a
                // GET and httpContent is ignored.
                if (httpMethod == HttpMethod.Post)
                    httpResponseMessage = ExecuteHttpClientPostRequest(httpClient, apiUri, httpContent);
                else
                    httpResponseMessage = ExecuteHttpClientGetRequest(httpClient, apiUri);
                // The response is recorded in the trace before it goes back to the caller.
                stackFrame.TraceReturnValue(httpResponseMessage);
                return httpResponseMessage;
            }
        }

        /// <summary>
        /// Same flow as the first overload, with a Basic authorization header added to the client.
        /// </summary>
        public static HttpResponseMessage GetHttpResponseMessage(string apiUri, HttpMethod httpMethod, string username, string password, HttpContent httpContent = null)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("GetHttpResponseMessage", new List<KeyValuePair<string, object>> {
                        new KeyValuePair<string, object>(@"apiUri", apiUri),
                        new KeyValuePair<string, object>(@"httpMethod", httpMethod),
                        new KeyValuePair<string, object>(@"username", username),
                        new KeyValuePair<string, object>(@"password", "***"),
                        new KeyValuePair<string, object>(@"httpContent", httpContent)});
            stackFrame.TraceEnter();
            using (HttpClient httpClient = new HttpClient())
            {
                // Basic credentials are user:password encoded as UTF-8 and then Base64: user a
                // with password b gives "a:b", sent as YTpi.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(
                  System.Text.Encoding.UTF8.GetBytes(username + ":" + password)));

                HttpResponseMessage httpResponseMessage;
                if (httpMethod == HttpMethod.Post)
                    httpResponseMessage = ExecuteHttpClientPostRequest(httpClient, apiUri, httpContent);
                else
                    httpResponseMessage = ExecuteHttpClientGetRequest(httpClient, apiUri);
                stackFrame.TraceReturnValue(httpResponseMessage);
                return httpResponseMessage;
            }
        }

        /// <summary>
        /// Bearer variant of the HttpContent overload; the token is logged as *** instead of its
        /// value.
        /// </summary>
        public static HttpResponseMessage GetHttpResponseMessage(string apiUri, HttpMethod httpMethod, string bearerToken, HttpContent httpContent = null)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("GetHttpResponseMessage", new List<KeyValuePair<string, object>> {
                        new KeyValuePair<string, object>(@"apiUri", apiUri),
                        new KeyValuePair<string, object>(@"httpMethod", httpMethod),
                        new KeyValuePair<string, object>(@"bearerToken", "***"),
                        new KeyValuePair<string, object>(@"httpContent", httpContent)});
            stackFrame.TraceEnter();
            using (HttpClient httpClient = new HttpClient())
            {
                // The token is sent unchanged after the scheme name, giving a header of the form
                // "Bearer <token>".
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                HttpResponseMessage httpResponseMessage;
                if (httpMethod == HttpMethod.Post)
                    httpResponseMessage = ExecuteHttpClientPostRequest(httpClient, apiUri, httpContent);
                else
                    httpResponseMessage = ExecuteHttpClientGetRequest(httpClient, apiUri);
                stackFrame.TraceReturnValue(httpResponseMessage);
                return httpResponseMessage;
            }
        }

        /// <summary>
        /// Takes the body as a JSON string; for any method but POST the string is ignored and a GET
        /// is sent.
        /// </summary>
        public static HttpResponseMessage GetHttpResponseMessage(string apiUri, HttpMethod httpMethod, string jsonContent = null)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("GetHttpResponseMessage", new List<KeyValuePair<string, object>> {
                        new KeyValuePair<string, object>(@"apiUri", apiUri),
                        new KeyValuePair<string, object>(@"httpMethod", httpMethod),
                        new KeyValuePair<string, object>(@"jsonContent", jsonContent)});
            stackFrame.TraceEnter();
            using (HttpClient httpClient = new HttpClient())
            {
                // The non-POST path returns early, before any content is built.
                if (httpMethod != HttpMethod.Post)
                {
                    HttpResponseMessage httpResponseMessage_ = ExecuteHttpClientGetRequest(httpClient, apiUri);
                    stackFrame.TraceReturnValue(httpResponseMessage_);
                    return httpResponseMessage_;
                }

                HttpContent httpContent;
                // A null string posts with no body at all, while an empty string still posts an
                // empty body labelled application/json.
                if (jsonContent != null)
                {
                    // The text is already JSON, so it is sent as it is: {"a":1} goes out as an object.
                    httpContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                }
                else
                    httpContent = null;

                // Same POST helper the HttpContent overloads use, so both body forms end in one
                // request path.
                HttpResponseMessage httpResponseMessage = ExecuteHttpClientPostRequest(httpClient, apiUri, httpContent);
                stackFrame.TraceReturnValue(httpResponseMessage);
                return httpResponseMessage;
            }
        }


        /// <summary>
        /// Basic-authorization form of the JSON overload; the header is set before the method
        /// check, so GET requests carry it too.
        /// </summary>
        public static HttpResponseMessage GetHttpResponseMessage(string apiUri, HttpMethod httpMethod, string username, string password, string jsonContent = null)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("GetHttpResponseMessage", new List<KeyValuePair<string, object>> {
                        new KeyValuePair<string, object>(@"apiUri", apiUri),
                        new KeyValuePair<string, object>(@"httpMethod", httpMethod),
                        new KeyValuePair<string, object>(@"username", username),
                        new KeyValuePair<string, object>(@"password", "***"),
                        new KeyValuePair<string, object>(@"jsonContent", jsonContent)});
            stackFrame.TraceEnter();
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(username + ":" + password)));

                if (httpMethod != HttpMethod.Post)
                {
                    HttpResponseMessage httpResponseMessage_ = ExecuteHttpClientGetRequest(httpClient, apiUri);
                    stackFrame.TraceReturnValue(httpResponseMessage_);
                    return httpResponseMessage_;
                }

                HttpContent httpContent;
                // Same rule as the unauthenticated JSON overload: null means no body.
                if (jsonContent != null)
                {
                    // StringContent encodes the text as UTF-8 and labels it application/json with
                    // a utf-8 charset.
                    httpContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                }
                else
                    httpContent = null;

                HttpResponseMessage httpResponseMessage = ExecuteHttpClientPostRequest(httpClient, apiUri, httpContent);
                stackFrame.TraceReturnValue(httpResponseMessage);
                return httpResponseMessage;
            }
        }

        /// <summary>
        /// Bearer form of the JSON overload; as with Basic, the header is set before the method
        /// check and so also goes out on GET.
        /// </summary>
        public static HttpResponseMessage GetHttpResponseMessage(string apiUri, HttpMethod httpMethod, string bearerToken, string jsonContent = null)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("GetHttpResponseMessage", new List<KeyValuePair<string, object>> {
                        new KeyValuePair<string, object>(@"apiUri", apiUri),
                        new KeyValuePair<string, object>(@"httpMethod", httpMethod),
                        new KeyValuePair<string, object>(@"bearerToken", "***"),
                        new KeyValuePair<string, object>(@"jsonContent", jsonContent)});
            stackFrame.TraceEnter();
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                if (httpMethod != HttpMethod.Post)
                {
                    HttpResponseMessage httpResponseMessage_ = ExecuteHttpClientGetRequest(httpClient, apiUri);
                    stackFrame.TraceReturnValue(httpResponseMessage_);
                    return httpResponseMessage_;
                }

                HttpContent httpContent;
                if (jsonContent != null)
                {
                    httpContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                }
                else
                    httpContent = null;

                HttpResponseMessage httpResponseMessage = ExecuteHttpClientPostRequest(httpClient, apiUri, httpContent);
                stackFrame.TraceReturnValue(httpResponseMessage);
                return httpResponseMessage;
            }
        }

        /// <summary>
        /// Reads the whole body as text and returns it; a null response throws
        /// NullReferenceException.
        /// </summary>
        public static string GetResultAsString(HttpResponseMessage httpResponseMessage)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("GetResultAsString", new List<KeyValuePair<string, object>> {
                    new KeyValuePair<string, object>(@"httpResponseMessage", httpResponseMessage)});
            stackFrame.TraceEnter();
            // Result blocks the caller until the read completes, and a failure surfaces wrapped in
            // an AggregateException rather than thrown directly.
            var resultAsString = httpResponseMessage.Content.ReadAsStringAsync().Result;
            stackFrame.TraceReturnValue(resultAsString);
            return resultAsString;
        }

        /// <summary>
        /// Returns the body as a stream for the caller to read and dispose; the trace records the
        /// stream object, not its contents.
        /// </summary>
        public static System.IO.Stream GetResultAsStream(HttpResponseMessage httpResponseMessage)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("GetResultAsStream", new List<KeyValuePair<string, object>> {
                    new KeyValuePair<string, object>(@"httpResponseMessage", httpResponseMessage)});
            stackFrame.TraceEnter();
            // Result blocks here as well, until the stream is available.
            var resultAsStream = httpResponseMessage.Content.ReadAsStreamAsync().Result;
            stackFrame.TraceReturnValue(resultAsStream);
            return resultAsStream;
        }

        /// <summary>
        /// Public so callers can pass a client they have configured themselves; blocks until the
        /// POST finishes.
        /// </summary>
        public static HttpResponseMessage ExecuteHttpClientPostRequest(HttpClient httpClient, string apiUri, HttpContent httpContent)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("ExecuteHttpClientPostRequest", new List<KeyValuePair<string, object>> {
                        new KeyValuePair<string, object>(@"httpClient", httpClient),
                        new KeyValuePair<string, object>(@"apiUri", apiUri),
                        new KeyValuePair<string, object>(@"httpContent", httpContent)});
            stackFrame.TraceEnter();
            // new Uri rejects a relative or malformed apiUri with UriFormatException, and a null
            // one with ArgumentNullException, before any request is sent.
            var httpResponseMessage = httpClient.PostAsync(new Uri(apiUri), httpContent).Result;
            stackFrame.TraceReturnValue(httpResponseMessage);
            return httpResponseMessage;
        }

        /// <summary>
        /// GET counterpart of ExecuteHttpClientPostRequest; it sends no body and applies whatever
        /// default headers the given client already has.
        /// </summary>
        public static HttpResponseMessage ExecuteHttpClientGetRequest(HttpClient httpClient, string apiUri)
        {
            DalviVio.My.Diagnostics.TraceMethod stackFrame
                = GetTrace("ExecuteHttpClientGetRequest", new List<KeyValuePair<string, object>> {
                    new KeyValuePair<string, object>(@"httpClient", httpClient),
                    new KeyValuePair<string, object>(@"apiUri", apiUri)});
            stackFrame.TraceEnter();
            // Result blocks until the response arrives; network failures surface wrapped in an
            // AggregateException.
            var httpResponseMessage = httpClient.GetAsync(new Uri(apiUri)).Result;
            stackFrame.TraceReturnValue(httpResponseMessage);
            return httpResponseMessage;
        }

        /// <summary>
        /// Builds the trace frame each method uses, giving it the shared source, instance id and
        /// creation time; parameters may be left null when there is nothing to log.
        /// </summary>
        private static DalviVio.My.Diagnostics.TraceMethod GetTrace(string methodName, List<KeyValuePair<string, object>> parameters = null)
        {
            return new DalviVio.My.Diagnostics.TraceMethod(MyTraceSource, methodName, parameters, ClassInstanceId, ClassInstanceCreatedAt);
        }

        #endregion Methods
    }
}
