// Replacement for the four outside services the plug-in talks to, which cannot be reached here:
// the ARVR viewer upload, the QR image service, usage ingest and ErrorDump ingest. It listens on
// loopback and does the real work for the paths the plug-in calls. Point the plug-in at it with
// BELVIREL_SERVICE_URL=http://127.0.0.1:PORT (see README).
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using QRCoder;

namespace ServiceReplacement
{
    public static class Program
    {
        /// <summary>Each uploaded GLB, by room id.</summary>
        private static readonly ConcurrentDictionary<string, byte[]> Rooms = new ConcurrentDictionary<string, byte[]>();

        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8090";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Service replacement listening on http://127.0.0.1:{port}/");
            while (true)
            {
                var context = listener.GetContext();
                try { Handle(context); }
                catch (Exception ex) { Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }

            if (request.HttpMethod == "POST" && path.StartsWith("/api/room/"))
            {
                string room = Uri.UnescapeDataString(path.Substring("/api/room/".Length));
                Rooms[room] = body;
                bool glb = body.Length >= 4 && Encoding.ASCII.GetString(body, 0, 4) == "glTF";
                Console.WriteLine($"[arvr] room '{room}': {body.Length} bytes{(glb ? " (GLB)" : " (not a GLB)")}, {Rooms.Count} room(s) kept");
                Reply(context, 200, "application/json", Encoding.UTF8.GetBytes($"{{\"room\":\"{room}\",\"bytes\":{body.Length}}}"));
            }
            else if (request.HttpMethod == "GET" && path.TrimEnd('/') == "/v1/create-qr-code")
            {
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                string[] size = (query["size"] ?? "200x200").Split('x');
                string data = query["data"] ?? string.Empty;
                Console.WriteLine($"[qr] {size[0]}x{size[1]} for {data}");
                Reply(context, 200, "image/png", QrPng(data, int.Parse(size[0]), int.Parse(size[1])));
            }
            else if (request.HttpMethod == "POST" && (path == "/infra/api/ingest/usage" || path == "/error-dump/api/ingest"))
            {
                Console.WriteLine($"[{(path.Contains("usage") ? "usage" : "error-dump")}] {Encoding.UTF8.GetString(body)}");
                Reply(context, 200, "application/json", Encoding.UTF8.GetBytes("{\"ok\":true}"));
            }
            else
            {
                Reply(context, 404, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"not found\"}"));
            }
        }

        /// <summary>A QR code of the data, drawn as a PNG of the asked width and height.</summary>
        private static byte[] QrPng(string data, int width, int height)
        {
            using (var generator = new QRCodeGenerator())
            using (var code = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q))
            using (var modules = new Bitmap(new MemoryStream(new PngByteQRCode(code).GetGraphic(1))))
            using (var picture = new Bitmap(width, height))
            using (var output = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(picture))
                {
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    graphics.DrawImage(modules, 0, 0, width, height);
                }
                picture.Save(output, ImageFormat.Png);
                return output.ToArray();
            }
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
