/*
 * Starts an HttpListener on a loopback port and, on a background task, waits for one request,
 * answers it with the text "1" and keeps the request body as UTF-8 text. A test points a station
 * at Url, lets it post, and then reads Body.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Scan.DataAccess.Tests
{
    /// <summary>
    /// Answers one POST with "1" and keeps its body, to read what a station sent.
    /// </summary>
    public sealed class CapturingServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Task<string> body;
        public readonly string Url;

        public CapturingServer()
        {
            Url = "http://127.0.0.1:" + ExamServer.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            body = Task.Run(() =>
            {
                // Only one context is ever taken, so any later request gets no answer.
                var context = listener.GetContext();
                var text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var answer = Encoding.UTF8.GetBytes("1");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                return text;
            });
        }

        public string Body
        {
            // Reading Result blocks until the request has been read. If the task failed, it throws
            // an AggregateException.
            get { return body.Result; }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
