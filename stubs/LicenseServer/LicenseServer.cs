// Stand-in for the licence service: a small HTTP listener on 127.0.0.1 that reads each posted
// form and refuses it in the client's own protocol. It never hands out a license code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace App.Licensing.Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;

        private LicenseServer(int port)
        {
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public string Address { get; private set; }

        /// <summary>
        /// Starts the service on the given port of 127.0.0.1, or on a free one for port 0.
        /// </summary>
        public static LicenseServer Start(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new LicenseServer(port);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string action = context.Request.Url.Segments[context.Request.Url.Segments.Length - 1];
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.ASCII))
            {
                body = reader.ReadToEnd();
            }
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string pair in body.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                fields[name] = equals < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
            string machine;
            fields.TryGetValue(MessageCatalog.GetString(6942), out machine);
            string text = MessageCatalog.GetString(7428) + "refused " + action + " for machine " + (machine ?? "unknown");
            byte[] answer = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><response>" + SecurityElement.Escape(text) + "</response>");
            context.Response.ContentType = "text/xml";
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static void Main(string[] args)
        {
            using (LicenseServer server = Start(int.Parse(args[0])))
            {
                Console.WriteLine("Licence service stand-in listening on " + server.Address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
