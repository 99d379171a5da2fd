/*
 * Runs the server from the console: it looks for a UPnP router, starts the server, prints its
 * addresses, pin and connection-test result, then waits for Enter before printing traffic totals
 * and stopping.
 */
using System;

namespace ELDERO.Network.Server
{
    class Program
    {
        static void Main(string[] args)
        {
            AirComixServerTool.FindUPNPDevice();
            AirComixServer server = new AirComixServer();
            if (server.Start() == false)
            {
                Console.WriteLine("Could not start on port {0}.", server.Port);
                return;
            }
            Console.WriteLine("Serving at {0}:{1}, pin {2}", AirComixServerTool.LocalIPAddress, server.Port, server.DashedPinNumber);
            // Result blocks the main thread until the asynchronous lookup finishes, so the next
            // lines print in order.
            Console.WriteLine("External address: {0}", AirComixServerTool.GetRemoteIPAddress().Result);
            Console.WriteLine("Connection test: {0}", AirComixServerTool.ConnectionTest(server.Port, server.Password).Result ? "passed" : "failed");
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            // Totals are read before Stop.
            Console.WriteLine("Pages: {0} ({1:0.00} per hour), {2:0.00} MB ({3:0.00} MB per hour)", server.TotalPages, server.PagePerHour, server.TotalMega, server.MegaPerHour);
            server.Stop();
        }
    }
}
