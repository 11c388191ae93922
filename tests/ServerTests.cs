using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GenLib.Utils;

namespace RMSLib.Tests
{
    /// <summary>
    /// Runs each test against the Wastedge server stand-in on a free loopback port, with the session and settings set.
    /// </summary>
    public abstract class ServerTests : IDisposable
    {
        /// <summary>
        /// A new GUID folder for each test instance keeps tests from seeing each other's posts.
        /// Dispose does not delete it.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Field initializers run before the constructor, so Url is set before the server is
        /// started on it.
        /// </summary>
        protected readonly string Url = LoopbackUrl();
        private readonly HttpListener m_server;

        protected ServerTests()
        {
            m_server = WastedgeServer.Program.Start(Url, ServerFolder);
            App.aSession = new Session { SessionKey = "MDT1", DriverID = "D1", DriverPIN = "1111" };
            GenLib.Config.Vars.QueueUrl = Url;
            General.DataPath = Folder;
        }

        protected string ServerFolder
        {
            get { return Path.Combine(Folder, "server"); }
        }

        protected static string LoopbackUrl()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once, so the
            // port is only free, not reserved, when the server later binds to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return String.Format("http://127.0.0.1:{0}/upload/", port);
        }

        /// <summary>
        /// The fields of each post the server took, in order.
        /// </summary>
        protected List<Dictionary<string, string>> Posts()
        {
            var posts = new List<Dictionary<string, string>>();
            string file;
            // Reads post1.txt, post2.txt and so on, stopping at the first number with no file, so
            // a gap hides any later posts.
            while (File.Exists(file = Path.Combine(ServerFolder, String.Format("post{0}.txt", posts.Count + 1))))
            {
                // Each line is split at its first '=' only, so values that contain '=' stay whole.
                // A field name that appears twice in one post makes ToDictionary throw.
                posts.Add(File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(f => f[0], f => f[1]));
            }
            return posts;
        }

        public void Dispose()
        {
            // Closing the listener makes the server thread's GetContext throw. Because IsListening
            // is then false, the thread ends without printing.
            m_server.Close();
        }
    }
}
