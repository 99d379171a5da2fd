using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ELDERO.Network.Server;
using Xunit;

namespace BackEnd.Tests
{
    // The responder, the counters, the current directory and PIN_SERVER are process-wide, so every
    // test runs in this one collection, one at a time, beside one stand-in pin server.
    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<PinFixture> { }

    public class PinFixture : IDisposable
    {
        public readonly Stubs.PinServer Pins;

        public PinFixture()
        {
            int port = Site.FreePort();
            Pins = new Stubs.PinServer(port);
            Pins.Start();
            Environment.SetEnvironmentVariable("PIN_SERVER", "127.0.0.1:" + port);
        }

        public void Dispose()
        {
            Pins.Stop();
        }
    }

    public class Reply
    {
        public int Status;
        public byte[] Body = new byte[0];
        /// <summary>
        /// Decodes the body as UTF-8 on every read.
        /// </summary>
        public string Text { get { return Encoding.UTF8.GetString(Body); } }
    }

    /// <summary>
    /// A temporary current directory holding Comics/ (a.png 200x100 red|blue, notes.txt,
    /// sub/b.png, book.cbz with p1.png and inner/p2.png, book.7z with p1.png, the folder inner and
    /// inner/p2.png) and, when given, options.json.
    /// </summary>
    public class Site : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder under the temp path for each Site, so no two tests share sample
        /// files or settings.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so tests can compare a served archive page with the exact bytes put into book.cbz.
        /// </summary>
        public readonly byte[] InnerPage = Png(30, 40, Color.Blue, Color.Blue);
        public string Comics { get { return Path.Combine(Root, "Comics"); } }
        public AirComixServer Server;

        public Site(string options = null)
        {
            // Creating Comics/sub also creates Root and Comics on the way.
            Directory.CreateDirectory(Path.Combine(Comics, "sub"));
            File.WriteAllBytes(Path.Combine(Comics, "a.png"), Png(200, 100, Color.Red, Color.Blue));
            File.WriteAllText(Path.Combine(Comics, "notes.txt"), "not a page");
            File.WriteAllBytes(Path.Combine(Comics, "sub", "b.png"), Png(50, 80, Color.Red, Color.Red));
            using (var zip = ZipFile.Open(Path.Combine(Comics, "book.cbz"), ZipArchiveMode.Create))
            {
                // No separate entry is made for the folder inner; only the path inner/p2.png
                // implies it.
                foreach (var entry in new[] { Tuple.Create("p1.png", Png(30, 40, Color.Lime, Color.Lime)), Tuple.Create("inner/p2.png", InnerPage) })
                    using (var stream = zip.CreateEntry(entry.Item1).Open())
                        stream.Write(entry.Item2, 0, entry.Item2.Length);
            }
            // book.7z is copied from the folder of the test assembly and must already be there.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Site).Assembly.Location), "book.7z"), Path.Combine(Comics, "book.7z"));
            // The settings file, and the log in LogFileGetsRequestLines, live in the current
            // directory, so this switch gives each Site its own options.json. The change is
            // process-wide, which is why all tests share one collection.
            Directory.SetCurrentDirectory(Root);
            // Written after the switch, so the relative name lands in Root.
            if (options != null)
                File.WriteAllText("options.json", options);
        }

        public AirComixServer Start(string password = "")
        {
            // A new server loads options.json, so values from the options string remain unless the
            // lines below overwrite them.
            Server = new AirComixServer();
            Server.Port = FreePort();
            Server.Password = password;
            Server.AddSharedFolder(Comics);
            // A failed start fails the test here, while Server is already set for Dispose.
            Assert.True(Server.Start());
            return Server;
        }

        public Reply Get(string path, string user = null, string password = null)
        {
            // Credentials are sent as user:password in Base64, for example AirComix:secret; with
            // no user, no Authorization header is sent.
            string auth = user == null ? "" : "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)) + "\r\n";
            // The request ends with a blank line and asks for no keep-alive handling; Send reads
            // until the server closes the connection.
            return Send(Server.Port, "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + auth + "\r\n");
        }

        public void Dispose()
        {
            // Started is checked so a Site whose test never started a server disposes without
            // calling Stop.
            if (Server != null && Server.Started)
                Server.Stop();
        }

        /// <summary>Sends a raw request and reads until the server closes; Status 0 means no reply.</summary>
        public static Reply Send(int port, string request)
        {
            using (var tcp = new TcpClient("127.0.0.1", port))
            using (var stream = tcp.GetStream())
            using (var all = new MemoryStream())
            {
                // The 10-second receive timeout keeps a server that never closes from hanging the
                // test, since CopyTo then throws.
                tcp.ReceiveTimeout = 10000;
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                stream.CopyTo(all);
                byte[] raw = all.ToArray();
                var reply = new Reply();
                // The header ends at the first blank line. With none, for example when the
                // connection closes without a response, Status stays 0 and Body stays empty.
                int end = Encoding.ASCII.GetString(raw).IndexOf("\r\n\r\n");
                if (end < 0)
                    return reply;
                // The status is the second space-separated word of the first line, so "HTTP/1.1
                // 200 OK" gives 200.
                reply.Status = int.Parse(Encoding.ASCII.GetString(raw, 0, end).Split(' ')[1]);
                // Everything after the four bytes of the blank line is the body: a 120-byte reply
                // whose header ends at index 100 gives a 16-byte body.
                reply.Body = new byte[raw.Length - end - 4];
                Array.Copy(raw, end + 4, reply.Body, 0, reply.Body.Length);
                return reply;
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static byte[] Png(int width, int height, Color left, Color right)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                // The left half is width/2 pixels wide and the right half takes the rest, so a
                // width of 5 gives 2 and 3.
                graphics.FillRectangle(new SolidBrush(left), 0, 0, width / 2, height);
                graphics.FillRectangle(new SolidBrush(right), width / 2, 0, width - width / 2, height);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Tries up to 100 times, 100 ms apart, about ten seconds in all; an exception from the
            // condition counts as not yet true.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception)
                {
                }
            }
            // A last try outside the catch, so a condition that never held fails the test with an
            // assertion or its own exception.
            Assert.True(condition());
        }
    }
}
