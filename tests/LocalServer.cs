/*
 * Runs an HttpListener for the tests on a free loopback port. A background task accepts requests
 * one at a time. For each, it stores the body and request in public fields before writing what the
 * reply function returns, so once a client call returns, Request and Body describe that call.
 * Dispose closes the listener, which makes GetContext throw and ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Bamboo.Tests
{
    /// <summary>
    /// 测试用的本机HTTP服务（127.0.0.1），记录最后收到的请求，并用给定的函数回复
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url = NoServerUrl();
        public HttpListenerRequest Request;
        public byte[] Body;

        public LocalServer(Func<HttpListenerContext, byte[]> reply)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    MemoryStream ms = new MemoryStream();
                    ctx.Request.InputStream.CopyTo(ms);
                    Body = ms.ToArray();
                    Request = ctx.Request;
                    byte[] answer = reply(ctx);
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// 一个没有服务监听的本机地址
        /// </summary>
        public static string NoServerUrl()
        {
            // Port 0 lets the system pick a free port. Stopping the listener releases it, so
            // nothing listens there until an HttpListener claims it.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
