// Stand-in for the Wastedge server's upload URL: takes multipart posts, saves each file part into a folder,
// records each post's fields there as postN.txt (name=value lines), and answers "SUCCESS:" as text/html.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WastedgeServer
{
    public static class Program
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: WastedgeServer.exe <url prefix, e.g. http://localhost:8080/upload/> <folder>");
                return;
            }

            Start(args[0], args[1]);
            Console.WriteLine("Listening on {0}, saving posts into \"{1}\".", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the prefix in the background until the listener is stopped.
        /// </summary>
        public static HttpListener Start(string prefix, string folder)
        {
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                        Save(listener.GetContext(), folder);
                }
                catch (Exception e)
                {
                    if (listener.IsListening)
                        Console.WriteLine("Stopped: {0}", e.Message);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Save(HttpListenerContext context, string folder)
        {
            string boundary = "--" + context.Request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Latin1))
            {
                body = reader.ReadToEnd();
            }

            // Latin-1 keeps one char a byte, so a file part's bytes come back unchanged.
            var fields = new StringBuilder();
            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0)
                    continue;

                string headers = part.Substring(0, headerEnd);
                string value = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                Match file = Regex.Match(headers, "filename=\"([^\"]*)\"");
                if (file.Success)
                {
                    string name = Path.GetFileName(file.Groups[1].Value);
                    File.WriteAllBytes(Path.Combine(folder, name), Latin1.GetBytes(value));
                    value = name;
                }
                fields.AppendFormat("{0}={1}\n", Regex.Match(headers, "name=\"([^\"]*)\"").Groups[1].Value, value);
            }

            int post = Directory.GetFiles(folder, "post*.txt").Length + 1;
            File.WriteAllText(Path.Combine(folder, String.Format("post{0}.txt", post)), fields.ToString());
            Console.WriteLine("Post {0} saved: {1}", post, fields.ToString().Replace("\n", "; "));

            byte[] reply = Encoding.ASCII.GetBytes(String.Format("SUCCESS: post {0} saved", post));
            context.Response.ContentType = "text/html";
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }
    }
}
