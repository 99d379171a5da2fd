/*
 * Provides the server's network helpers: it hashes strings to MD5, maps a TCP port on a UPnP
 * router, finds local and public IP addresses, and calls a PIN server over HTTP. UPnP setup is
 * split between FindUPNPDevice, the DeviceFound callback and UpdateUPNP. They share the static
 * foundNatDevice and nextUPNPPortNumber, so a port requested before discovery finishes is mapped
 * once a device appears. The async PIN methods run the blocking HTTP helpers on the thread pool
 * and turn their results into bool or string. Failures are caught and become false, "unknown ip
 * address" or null instead of exceptions.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net;

namespace ELDERO.Network.Server
{
    public static class AirComixServerTool
    {
        /// <summary>
        /// Set by DeviceFound; while it is null, UpdateUPNP only records the port it was given.
        /// </summary>
        static Mono.Nat.INatDevice foundNatDevice;
        /// <summary>
        /// Port requested before a device was found; zero means none is pending.
        /// </summary>
        static int nextUPNPPortNumber;
        /// <summary>
        /// Cache for LocalIPAddress, filled on first read.
        /// </summary>
        static string localIPAddress;

        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // ASCII encoding turns any non-ASCII character into '?', so different strings can
                // hash alike.
                byte[] inputBytes = Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);

                // step 2, convert byte array to hex string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // The 16 hash bytes become 32 uppercase hex characters.
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Call UpdateUPNP with the server port either before or after this; DeviceFound applies a
        /// pending port when a device arrives.
        /// </summary>
        public static void FindUPNPDevice()
        {
            Mono.Nat.NatUtility.DeviceFound += DeviceFound;
            Mono.Nat.NatUtility.StartDiscovery();
        }

        private static void DeviceFound(object sender, Mono.Nat.DeviceEventArgs args)
        {
            try
            {
                foundNatDevice = args.Device;
                if (foundNatDevice == null)
                    return;
                // Applies the port that UpdateUPNP stored while no device was known.
                if (nextUPNPPortNumber != 0)
                    UpdateUPNP(nextUPNPPortNumber);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces any existing TCP mapping for the port with one whose public and private ports
        /// are both this port. Errors from the router are ignored.
        /// </summary>
        public static void UpdateUPNP(int port)
        {
            if (foundNatDevice == null)
            {
                // Deferred until DeviceFound, which calls back here with this port.
                nextUPNPPortNumber = port;
                return;
            }
            try
            {
                // auto UPNP port setting;
                Mono.Nat.Mapping mapping = foundNatDevice.GetSpecificMapping(Mono.Nat.Protocol.Tcp, port);
                // A PublicPort of -1 is treated as no existing mapping, so nothing is deleted.
                if (mapping != null && mapping.PublicPort != -1)
                    foundNatDevice.DeletePortMap(mapping);

                Mono.Nat.Mapping newMapping = new Mono.Nat.Mapping(Mono.Nat.Protocol.Tcp, port, port);
                // The current directory in the description tells apart mappings made by servers
                // started from different folders.
                newMapping.Description = string.Format("AirComixServer at {0}", Directory.GetCurrentDirectory());
                foundNatDevice.CreatePortMap(newMapping);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the first interface address whose text starts with "192". Failing that, it
        /// returns the first IPv4 address that DNS gives for the host name, or "unknown ip address"
        /// if none is found or an error is thrown.
        /// </summary>
        static string GetLocalIPAddress()
        {
            try
            {
                foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties ipProps = netInterface.GetIPProperties();
                    foreach (UnicastIPAddressInformation addr in ipProps.UnicastAddresses)
                    {
                        string curAddr = addr.Address.ToString();
                        if (curAddr.StartsWith("192"))
                        {
                            return curAddr;
                        }
                    }
                }
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception)
            {
            }
            return "unknown ip address";
        }

        /// <summary>
        /// Returns true only for an HTTP 200 reply. Any other status, or an error inside the helper
        /// (which gives HttpStatusCode.Unused), yields false. The timeout is 30 seconds.
        /// </summary>
        public static async Task<bool> UpdatePinNumber(string pinNumber, int portNumber, string token)
        {
            try
            {
                var statusCode = await Task.Factory.StartNew(() =>
                {
                    return GetStatusCodeFromAirComixPinServer("UpdatePinNumber.102", 30000, "port", portNumber.ToString(), "pin", pinNumber, "token", token);
                });
                return statusCode == HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return false;
        }

        public static async Task<bool> CheckPinNumber(string pinNumber, string token)
        {
            try
            {
                var pinFound = await Task.Factory.StartNew(() =>
                {
                    return GetStringFromAirComixPinServer("CheckPinNumber.102", 30000, "pin", pinNumber, "token", token);
                });
                // Only the exact reply "NO" counts as not found; any other text, a null from a
                // failed request, or an exception falls through to true.
                if (pinFound == "NO")
                    return false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return true;

        }



        /// <summary>
        /// Uses a 7-second timeout, shorter than the other PIN calls.
        /// </summary>
        public static async Task<bool> ConnectionTest(int port, string password)
        {
            try
            {
                
                var statusCode = await Task.Factory.StartNew(() =>
                {
                    return GetStatusCodeFromAirComixPinServer("ConnectionTest.102", 7000, "port", port.ToString(),"password",password);
                });
                return statusCode == HttpStatusCode.OK;
            }
            catch (Exception)
            {
            }

            return false;
        }


        public static string LocalIPAddress
        {
            get
            {
                // A failed lookup caches "unknown ip address" as well, so it is never retried.
                if (localIPAddress == null)
                    localIPAddress = GetLocalIPAddress();
                return localIPAddress;
            }
        }

        public static async Task<string> GetRemoteIPAddress()
        {
            try
            {
                var ipAddress = await Task.Factory.StartNew(() =>
                {
                    // Passes no arguments, so the URL has no query string, and the reply body is
                    // returned as is; it is null when the request fails.
                    return GetStringFromAirComixPinServer("ExternalIPAddress.102", 30000);
                });
                return ipAddress;
            }
            catch (Exception)
            {
            }
            return "unknown ip address";
        }

        public static void SetBasicAuthHeader(WebRequest req, String userName, String userPassword)
        {
            string authInfo = userName + ":" + userPassword;
            // Uses Encoding.Default before Base64; for example "a:b" encodes to "YTpi".
            authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(authInfo));
            req.Headers["Authorization"] = "Basic " + authInfo;
        }
        /// <summary>
        /// Builds the URL from the host in the PIN_SERVER environment variable (or a default) and
        /// the request name. It sends a GET with basic auth and returns the status code.
        /// HttpWebRequest throws on non-success statuses, so those, like any other error, return
        /// HttpStatusCode.Unused.
        /// </summary>
        public static HttpStatusCode GetStatusCodeFromAirComixPinServer(string requestName, int timeout, params string[] args)
        {
            HttpWebResponse response = null;

            try
            {
                string reqString = string.Format("http://{0}/{1}", Environment.GetEnvironmentVariable("PIN_SERVER") ?? "pin-service.example:13579", requestName);

                if (args != null && args.Length > 0)
                {
                    bool first = true;
                    StringBuilder sb = new StringBuilder();
                    // args are name/value pairs. Values are URI-escaped and names are not:
                    // ("port","8080","pin","12 3") gives "?port=8080&pin=12%203". An odd last name
                    // gets an empty value.
                    for (var i = 0; i < args.Length; i += 2)
                    {
                        if (first)
                        {
                            sb.Append("?");
                            first = false;
                        }
                        else
                        {
                            sb.Append("&");
                        }
                        sb.Append(args[i]);
                        sb.Append("=");
                        if (i + 1 < args.Length)
                        {
                            sb.Append(Uri.EscapeDataString(args[i + 1]));
                        }
                    }

                    reqString = reqString + sb.ToString();
                }

                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(reqString);
                SetBasicAuthHeader(httpReq, "USERNAME_PLACEHOLDER", "PASSWORD_PLACEHOLDER");

                // Timeout is in milliseconds.
                httpReq.Timeout = timeout;
                response = (HttpWebResponse)httpReq.GetResponse();

                return response.StatusCode;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                if (response != null)
                {
                    try
                    {
                        response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return HttpStatusCode.Unused;
        }


        /// <summary>
        /// Same URL and auth building as GetStatusCodeFromAirComixPinServer, but it returns the
        /// whole response body. It returns null on any error, including non-success statuses.
        /// </summary>
        public static string GetStringFromAirComixPinServer(string requestName,int timeout, params string[] args)
        {
            HttpWebResponse response = null;
            StreamReader reader = null;
            try
            {
                string reqString = string.Format("http://{0}/{1}", Environment.GetEnvironmentVariable("PIN_SERVER") ?? "pin-service.example:13579", requestName);

                if (args != null && args.Length > 0)
                {
                    bool first = true;
                    StringBuilder sb = new StringBuilder();
                    for (var i = 0; i < args.Length; i += 2)
                    {
                        if (first)
                        {
                            sb.Append("?");
                            first = false;
                        }
                        else
                        {
                            sb.Append("&");
                        }
                        sb.Append(args[i]);
                        sb.Append("=");
                        if (i + 1 < args.Length)
                        {
                            sb.Append(Uri.EscapeDataString(args[i + 1]));
                        }
                    }

                    reqString = reqString + sb.ToString();
                }

                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(reqString);
                SetBasicAuthHeader(httpReq, "USERNAME_PLACEHOLDER", "PASSWORD_PLACEHOLDER");

                httpReq.Timeout = timeout;
                response = (HttpWebResponse)httpReq.GetResponse();

                reader = new StreamReader(response.GetResponseStream());
                
                return reader.ReadToEnd();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                // The reader is closed before the response it reads from.
                if (reader != null)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                if (response != null)
                {
                    try
                    {
                        response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return null;
        }
    }
}
