/*
 * Tests the HTTP calls in Helpers against an HttpListener run by the test. Its Answer loop echoes
 * each request as method, Authorization header, content type and body joined by '|'. The
 * constructor picks a free loopback port, starts the listener, and runs the loop on a pool thread.
 * Dispose closes the listener, which ends the loop. Each expected string reads as those four
 * fields, so an empty field shows what was not sent.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DalviVio.My.Web;
using Xunit;

namespace DalviVio.My.Tests
{
    /// <summary>
    /// The requests go to an HttpListener of the test's own, which answers with what it received.
    /// </summary>
    public sealed class HelpersTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;

        public HelpersTests()
        {
            // Port 0 makes the system assign a free port; the socket is stopped at once so the
            // HttpListener can bind that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            url = "http://127.0.0.1:" + port + "/api/";
            listener.Prefixes.Add(url);
            listener.Start();
            // GetContext blocks until a request arrives, so the loop must run off the test thread.
            Task.Run(() => Answer());
        }

        private void Answer()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // When Dispose closes the listener, a blocked GetContext throws one of these two
                // exceptions, which ends the loop.
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                string body;
                // The body is read in full before answering; a request without content gives an
                // empty body.
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                // A missing header or content type comes out as empty text, so a bare GET answers
                // GET|||.
                var answer = Encoding.UTF8.GetBytes($"{context.Request.HttpMethod}|{context.Request.Headers["Authorization"]}|{context.Request.ContentType}|{body}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                // Closing the response sends it and frees the loop for the next request.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public void GetAndPostReachTheServer()
        {
            // The HttpContent cast picks the content overload. A null content sends no body and so
            // no content type.
            Assert.Equal("GET|||", Helpers.GetResultAsString(Helpers.GetHttpResponseMessage(url, HttpMethod.Get, (HttpContent)null)));
            // StringContent defaults to text/plain in UTF-8.
            Assert.Equal("POST||text/plain; charset=utf-8|x=1", Helpers.GetResultAsString(Helpers.GetHttpResponseMessage(url, HttpMethod.Post, new StringContent("x=1"))));
        }

        [Fact]
        public void AuthorizationHeadersAreSent()
        {
            // Named arguments pick the credential forms. Username and password give a Basic
            // header, and bearerToken gives a Bearer header, each compared with a fixed expected
            // value.
            Assert.Equal("GET|Basic YTpi||", Helpers.GetResultAsString(Helpers.GetHttpResponseMessage(url, HttpMethod.Get, username: "a", password: "b", httpContent: null)));
            Assert.Equal("GET|Bearer token||", Helpers.GetResultAsString(Helpers.GetHttpResponseMessage(url, HttpMethod.Get, bearerToken: "token", httpContent: null)));
        }

        [Fact]
        public void JsonContentIsPostedAsItIs()
        {
            const string json = "{\"a\":1}";
            // jsonContent is sent unchanged as application/json in UTF-8, either alone or with
            // either kind of credential.
            Assert.Equal("POST||application/json; charset=utf-8|" + json, Helpers.GetResultAsString(Helpers.GetHttpResponseMessage(url, HttpMethod.Post, jsonContent: json)));
            Assert.Equal("POST|Basic YTpi|application/json; charset=utf-8|" + json, Helpers.GetResultAsString(Helpers.GetHttpResponseMessage(url, HttpMethod.Post, username: "a", password: "b", jsonContent: json)));
            Assert.Equal("POST|Bearer token|application/json; charset=utf-8|" + json, Helpers.GetResultAsString(Helpers.GetHttpResponseMessage(url, HttpMethod.Post, bearerToken: "token", jsonContent: json)));
            // With GET the JSON is not sent: the echo shows no content type and an empty body.
            Assert.Equal("GET|||", Helpers.GetResultAsString(Helpers.GetHttpResponseMessage(url, HttpMethod.Get, jsonContent: json)));
        }

        [Fact]
        public void ResultCanBeReadAsAStream()
        {
            using (var reader = new StreamReader(Helpers.GetResultAsStream(Helpers.GetHttpResponseMessage(url, HttpMethod.Get, (HttpContent)null))))
            {
                Assert.Equal("GET|||", reader.ReadToEnd());
            }
        }

        [Fact]
        public void RelativeAddressIsRefused()
        {
            // A URL without scheme and host can't be sent; any exception type passes.
            Assert.ThrowsAny<Exception>(() => Helpers.GetHttpResponseMessage("api/", HttpMethod.Get, (HttpContent)null));
        }
    }
}
