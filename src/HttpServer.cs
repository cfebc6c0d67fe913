/*
 * Serves static files over HttpListener. The constructor starts the listener and a background
 * thread that takes one request at a time from GetContext and answers it. Stop closes the
 * listener, which makes the waiting GetContext throw and ends the loop. Each request path is
 * resolved under root and checked to stay inside it. The file is then read whole and sent, with a
 * content type chosen by its extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Serves the files under root at http://localhost:port/ until Stop(); "/" gives index.html
    /// and a file that is not there gives 404. The constructor throws when it cannot listen.
    /// </summary>
    public class HttpServer
    {
        /// <summary>
        /// Matching ignores case, so ".HTML" finds the HTML type. Any extension not listed is sent
        /// as application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".js", "application/javascript" },
            { ".css", "text/css" },
            { ".json", "application/json" },
            { ".png", "image/png" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" }
        };

        private readonly string root;
        private readonly HttpListener listener = new HttpListener();

        public HttpServer(string root, int port)
        {
            // The full, normalized root is what the containment check in serve compares against.
            this.root = Path.GetFullPath(root);
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            // As a background thread it does not keep the process alive once the forms close.
            new Thread(listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            listener.Close();
        }

        private void listen()
        {
            while (listener.IsListening)
            {
                try
                {
                    serve(listener.GetContext());
                }
                catch (Exception ex)
                {
                    // Exceptions raised after Stop are the expected end of the loop and are not
                    // logged.
                    if (listener.IsListening)
                    {
                        LogWriter.Instance.LogWrite("Connect server failed to answer a request with error: " + ex.Message);
                    }
                }
            }
        }

        private void serve(HttpListenerContext context)
        {
            // For example, "/css/app%20main.css" becomes "css/app main.css", and "/" becomes
            // empty, which maps to index.html.
            string relativePath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            // GetFullPath collapses ".." segments, so "../secret.txt" resolves to a path outside
            // root that the check below rejects.
            string filePath = Path.GetFullPath(Path.Combine(root, relativePath.Length == 0 ? "index.html" : relativePath));

            // Disposing the response sends it, including the empty-bodied 404 on the early return.
            using (HttpListenerResponse response = context.Response)
            {
                // Requiring a separator after root means a sibling folder such as C:\site2 does
                // not pass for root C:\site.
                if (!filePath.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(filePath))
                {
                    response.StatusCode = 404;
                    return;
                }

                byte[] body = File.ReadAllBytes(filePath);
                response.ContentType = contentTypes.TryGetValue(Path.GetExtension(filePath), out string type) ? type : "application/octet-stream";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
