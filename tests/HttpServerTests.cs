/*
 * Tests the low-level HTTP server and the counter report apart from the comic site. One test gives
 * the server an echoing responder, found by reflection, then swaps in a failing one. The other
 * checks how MakeReport formats accumulated and summed counters.
 */
using System;
using System.Reflection;
using ELDERO.Network.Server;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Servers")]
    public class HttpServerTests
    {
        [Fact]
        public void EchoesBodiesAndClosesWhenResponderFails()
        {
            var server = new HttpServer102();
            // An AirComixServer made earlier in the process replaces the default responder.
            server.SetResponder((Action<HttpClient102>)Delegate.CreateDelegate(typeof(Action<HttpClient102>),
                typeof(HttpClient102).GetMethod("EchoResponder", BindingFlags.NonPublic | BindingFlags.Static)));
            // FreePort only finds a port that is free at this moment.
            int port = Site.FreePort();
            Assert.True(server.Start(port));
            try
            {
                // Content-Length 5 covers exactly the five bytes of hello, which the echo sends
                // back as the body.
                var reply = Site.Send(port, "POST / HTTP/1.1\r\nContent-Length: 5\r\n\r\nhello");
                Assert.Equal(200, reply.Status);
                Assert.Equal("hello", reply.Text);
                reply = Site.Send(port, "POST / HTTP/1.1\r\nContent-Length: 0\r\n\r\n");
                Assert.Equal(200, reply.Status);
                Assert.Equal("", reply.Text);
                // The responder is replaced while the server runs, and the reply is expected to
                // carry no header end, which Site.Send reports as Status 0.
                server.SetResponder(client => { throw new InvalidOperationException(); });
                Assert.Equal(0, Site.Send(port, "GET / HTTP/1.1\r\n\r\n").Status);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ReportAveragesAccumulatedCountersAndSumsTheRest()
        {
            // Counters are process-wide, so names used by no other test keep earlier counts out of
            // this report.
            Counter102.AddCounter("TestAccumulated");
            Counter102.AddCounter("TestSum");
            Counter102.Accumulate("TestAccumulated", 10);
            Counter102.Accumulate("TestAccumulated", 20);
            Counter102.Add("TestSum", 5);
            Counter102.Add("TestSum", 7);
            var report = Counter102.MakeReport();
            // Accumulated 10 and 20 average to 15, formatted with two decimals in the current
            // culture, while summed 5 and 7 give a plain 12.
            Assert.Equal((15.0).ToString("0.00"), report["TestAccumulated"]);
            Assert.Equal("12", report["TestSum"]);
        }
    }
}
