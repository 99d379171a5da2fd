using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ELDERO.Network.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Servers")]
    public class PinTests
    {
        readonly Stubs.PinServer pins;

        public PinTests(PinFixture fixture)
        {
            pins = fixture.Pins;
        }

        static JToken StoredPin()
        {
            // A pin cleared in the file reads as a JSON null token; while the property is missing
            // this is C# null, and the Type check throws inside WaitFor, which retries.
            return JObject.Parse(File.ReadAllText("options.json"))["DoNetEdit"];
        }

        [Fact]
        public void StartRegistersPin()
        {
            using (var site = new Site())
            {
                var server = site.Start();
                Stubs.PinServer.Pin pin;
                Site.WaitFor(() => pins.Pins.TryGetValue(server.PinNumber, out pin) && pin.Port == server.Port);
            }
        }

        [Fact]
        public void PinHeldByAnotherTokenIsReplaced()
        {
            using (var site = new Site("{ \"DoNetEdit\": \"0123456789\", \"Token\": \"mine\" }"))
            {
                pins.Pins["0123456789"] = new Stubs.PinServer.Pin { Address = "127.0.0.1", Port = 1, Token = "theirs" };
                var server = site.Start();
                // The test expects the refused pin to be cleared in options.json and a new
                // 10-digit pin to be made in its place.
                Site.WaitFor(() => StoredPin().Type == JTokenType.Null);
                Assert.Matches("^[0-9]{10}$", server.PinNumber);
                Assert.NotEqual("0123456789", server.PinNumber);
            }
        }

        [Fact]
        public void WithoutPinServerStartServesAndKeepsPin()
        {
            string pinServer = Environment.GetEnvironmentVariable("PIN_SERVER");
            // PIN_SERVER points at a port with no listener, so every call to the pin server fails.
            Environment.SetEnvironmentVariable("PIN_SERVER", "127.0.0.1:" + Site.FreePort());
            try
            {
                using (var site = new Site())
                {
                    var server = site.Start();
                    Assert.Equal(200, site.Get("/welcome.102").Status);
                    // The pause gives the failed registration time to finish, so the check below
                    // would catch a pin that got cleared.
                    Thread.Sleep(2000);
                    Assert.Equal(server.PinNumber, (string)StoredPin());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PIN_SERVER", pinServer);
            }
        }

        [Fact]
        public async Task ConnectionTestReachesServerWithPassword()
        {
            using (var site = new Site())
            {
                var server = site.Start("pw");
                Assert.True(await AirComixServerTool.ConnectionTest(server.Port, "pw"));
                // A free port has no server behind it, so the test expects false there.
                Assert.False(await AirComixServerTool.ConnectionTest(Site.FreePort(), "pw"));
            }
        }

        [Fact]
        public async Task RemoteAddressIsCallersAddress()
        {
            Assert.Equal("127.0.0.1", await AirComixServerTool.GetRemoteIPAddress());
        }
    }
}
