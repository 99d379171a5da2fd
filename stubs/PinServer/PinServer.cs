// Stand-in for the pin server that AirComixServerTool asks, which can't be had here. It listens on
// 127.0.0.1 at the port given as its argument (13579 when none is given), keeps pins in memory,
// prints one line for each request and answers the four requests that the server makes.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class PinServer
    {
        public class Pin
        {
            public string Address;
            public int Port;
            public string Token;
        }

        public readonly ConcurrentDictionary<string, Pin> Pins = new ConcurrentDictionary<string, Pin>();
        readonly HttpListener listener = new HttpListener();

        public PinServer(int port)
        {
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(state => Answer(context));
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string address = context.Request.RemoteEndPoint.Address.ToString();
            int status = 200;
            string body = "";
            switch (context.Request.Url.AbsolutePath)
            {
                case "/UpdatePinNumber.102":
                    var pin = new Pin { Address = address, Port = int.Parse(query["port"]), Token = query["token"] };
                    if (Pins.AddOrUpdate(query["pin"], pin, (key, held) => held.Token == pin.Token ? pin : held) != pin)
                        status = 403;
                    break;
                case "/CheckPinNumber.102":
                    Pin found;
                    body = Pins.TryGetValue(query["pin"], out found) && found.Token == query["token"] ? "YES" : "NO";
                    break;
                case "/ConnectionTest.102":
                    status = Welcomes(address, query["port"], query["password"]) ? 200 : 503;
                    break;
                case "/ExternalIPAddress.102":
                    body = address;
                    break;
                default:
                    status = 404;
                    break;
            }
            Console.WriteLine("{0} {1} -> {2} {3}", address, context.Request.RawUrl, status, body);
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static bool Welcomes(string address, string port, string password)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(string.Format("http://{0}:{1}/welcome.102", address, port));
                request.Timeout = 5000;
                if (string.IsNullOrEmpty(password) == false)
                    request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("AirComix:" + password));
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return response.StatusCode == HttpStatusCode.OK && reader.ReadToEnd().StartsWith("Hello!");
            }
            catch (Exception)
            {
                return false;
            }
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 13579;
            new PinServer(port).Start();
            Console.WriteLine("Pin server stand-in listening on 127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
