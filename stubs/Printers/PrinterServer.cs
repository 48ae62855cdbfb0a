// Stand-in for the printers (not the product): a small HTTP server on 127.0.0.1 answering the two
// printer APIs the FDM uploaders call, Klipper's Moonraker (POST /server/files/upload, multipart
// with "print" and "file") and RepRapFirmware (POST /rr_upload?name=..., GET /rr_gcode?gcode=...).
// It keeps each uploaded file and records every request, so a test can check what arrived.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Printers
{
    public sealed class PrinterServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        /// <summary>Uploaded files by the name the printer was given (Moonraker: file name; RRF: name query).</summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        /// <summary>Form fields of the last Moonraker upload (e.g. print=true).</summary>
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();
        /// <summary>G-code commands received on /rr_gcode, in order.</summary>
        public List<string> Commands { get; } = new List<string>();
        /// <summary>"METHOD path" of every request, in order.</summary>
        public List<string> Requests { get; } = new List<string>();
        /// <summary>Host and port to give the uploaders (the G-code Output's IP input).</summary>
        public string Address { get; }

        /// <summary>Serves http://127.0.0.1:<paramref name="port"/>/ on a background thread until disposed.</summary>
        public PrinterServer(int port)
        {
            Address = $"127.0.0.1:{port}";
            _listener.Prefixes.Add($"http://{Address}/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>A port that is free on 127.0.0.1 now.</summary>
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string reply;
                int status = 200;
                var request = context.Request;
                byte[] body;
                using (var buffer = new MemoryStream()) { request.InputStream.CopyTo(buffer); body = buffer.ToArray(); }
                lock (this)
                {
                    Requests.Add(request.HttpMethod + " " + request.Url.AbsolutePath);
                    switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                    {
                        case "POST /server/files/upload":
                            string name = ReadMultipart(request.ContentType, body);
                            reply = name == null ? "{\"error\":\"no file\"}" : "{\"result\":{\"item\":{\"path\":\"" + name + "\",\"root\":\"gcodes\"},\"print_started\":" + (Fields.TryGetValue("print", out var p) && p == "true" ? "true" : "false") + ",\"action\":\"create_file\"}}";
                            if (name == null) status = 400;
                            break;
                        case "POST /rr_upload":
                            Files[request.QueryString["name"] ?? ""] = body;
                            reply = "{\"err\":0}";
                            break;
                        case "GET /rr_gcode":
                            Commands.Add(request.QueryString["gcode"] ?? "");
                            reply = "{\"err\":0}";
                            break;
                        default:
                            status = 404;
                            reply = "{\"error\":\"not found\"}";
                            break;
                    }
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>Reads a multipart/form-data body: text parts go to Fields, the file part to
        /// Files under its file name, which is returned (null when no file came).</summary>
        private string ReadMultipart(string contentType, byte[] body)
        {
            string boundary = contentType?.Split(';').Select(s => s.Trim()).FirstOrDefault(s => s.StartsWith("boundary="))?.Substring(9).Trim('"');
            if (string.IsNullOrEmpty(boundary)) return null;
            byte[] marker = Encoding.ASCII.GetBytes("--" + boundary);
            string fileName = null;
            int start = IndexOf(body, marker, 0);
            while (start >= 0)
            {
                int partStart = start + marker.Length + 2; // past the marker and its CRLF
                int next = IndexOf(body, marker, partStart);
                if (next < 0) break;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
                if (headerEnd < 0 || headerEnd > next) break;
                string headers = Encoding.UTF8.GetString(body, partStart, headerEnd - partStart);
                var content = body.Skip(headerEnd + 4).Take(next - 2 - (headerEnd + 4)).ToArray(); // less the CRLF before the next marker
                string partName = Attribute(headers, "name"), partFile = Attribute(headers, "filename");
                if (partFile != null) { Files[partFile] = content; fileName = partFile; }
                else if (partName != null) Fields[partName] = Encoding.UTF8.GetString(content);
                start = next;
            }
            return fileName;
        }

        private static string Attribute(string headers, string key)
        {
            foreach (var piece in headers.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                if (piece.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return piece.Substring(key.Length + 1).Trim('"');
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        /// <summary>Runs the stand-in: PrinterStandIn.exe [port] [seconds]; stops after the given
        /// seconds (default 600) or on Enter, printing what it received.</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            int seconds = args.Length > 1 ? int.Parse(args[1]) : 600;
            using (var server = new PrinterServer(port))
            {
                Console.WriteLine($"Printer stand-in on http://127.0.0.1:{port}/ for {seconds} s (Enter stops it).");
                var stop = new Thread(() => { if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite); }) { IsBackground = true };
                stop.Start();
                stop.Join(seconds * 1000);
                lock (server)
                {
                    foreach (var r in server.Requests) Console.WriteLine(r);
                    foreach (var f in server.Files) Console.WriteLine($"file {f.Key}: {f.Value.Length} bytes");
                    foreach (var c in server.Commands) Console.WriteLine($"gcode {c}");
                }
            }
        }
    }
}
