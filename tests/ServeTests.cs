/*
 * Drives the comic server end to end over raw HTTP, using the sample folder that Site builds. The
 * tests cover the welcome text, folder and archive listings as text and JSON, page bytes and
 * counts, thumbnails and Basic auth. They also cover bad paths, settings kept in options.json, the
 * UPnP port mapping and the daily log. Each test makes its own Site, which also changes the
 * current directory, and disposing it stops the server.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ELDERO.Network.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Servers")]
    public class ServeTests
    {
        [Fact]
        public void WelcomeFollowsAllowDownload()
        {
            using (var site = new Site())
            {
                // AllowDownload is changed on a server that is already running, and each welcome
                // is expected to show the value at the time of the request.
                site.Start().AllowDownload = true;
                Assert.StartsWith("Hello!\r\nallowDownload=True\r\n", site.Get("/welcome.102").Text);
                site.Server.AllowDownload = false;
                Assert.Contains("allowDownload=False", site.Get("/welcome.102").Text);
            }
        }

        [Fact]
        public void RootListsSharedFolders()
        {
            using (var site = new Site())
            {
                site.Start();
                // Shared folders are expected to be listed by their last path part, one per line,
                // each ending in a newline.
                Assert.Equal("Comics\n", site.Get("/").Text);
                Assert.Equal(new[] { "Comics" }, JObject.Parse(site.Get("/?json").Text)["Directories"].ToObject<string[]>());
            }
        }

        [Fact]
        public void FolderListsSubfoldersArchivesAndImages()
        {
            using (var site = new Site())
            {
                site.Start();
                var list = JObject.Parse(site.Get("/Comics?json").Text);
                // Archives are expected among Directories, notes.txt is expected nowhere since it
                // is no image, and sub/b.png is left out; listing order is not fixed, so the names
                // are sorted.
                Assert.Equal(new[] { "book.7z", "book.cbz", "sub" }, list["Directories"].ToObject<string[]>().OrderBy(name => name));
                Assert.Equal(new[] { "a.png" }, list["Files"].ToObject<string[]>());
                Assert.Equal(new[] { "a.png", "book.7z", "book.cbz", "sub" }, site.Get("/Comics").Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(name => name));
            }
        }

        [Fact]
        public void ArchiveRootAndInnerFolderListEntries()
        {
            using (var site = new Site())
            {
                site.Start();
                // book.cbz has no entry for inner itself, only inner/p2.png, yet inner is expected
                // as a folder beside p1.png.
                Assert.Equal("inner\np1.png\n", site.Get("/Comics/book.cbz").Text);
                var inner = JObject.Parse(site.Get("/Comics/book.cbz/inner?json").Text);
                Assert.Empty(inner["Directories"]);
                Assert.Equal(new[] { "p2.png" }, inner["Files"].ToObject<string[]>());
                // A 7z archive lists its folders as entries of their own, named without a slash.
                Assert.Equal("p2.png\n", site.Get("/Comics/book.7z/inner").Text);
            }
        }

        [Fact]
        public void PagesFromDiskAndArchiveAreCounted()
        {
            using (var site = new Site())
            {
                var server = site.Start();
                // Both pages must come back byte for byte, and each counts once, giving TotalPages
                // 2.
                Assert.Equal(File.ReadAllBytes(Path.Combine(site.Comics, "a.png")), site.Get("/Comics/a.png").Body);
                Assert.Equal(site.InnerPage, site.Get("/Comics/book.cbz/inner/p2.png").Body);
                Assert.Equal(2, server.TotalPages);
            }
        }

        [Fact]
        public void ThumbnailsAre400PngAndWideImagesKeepTheirRightHalf()
        {
            using (var site = new Site())
            {
                site.Start();
                // The folder thumbnail is expected to come from a.png, 200x100 with red on the
                // left and blue on the right. The archive thumbnail is expected to come from
                // p1.png, which is all lime.
                using (var folder = new Bitmap(new MemoryStream(site.Get("/Comics.thm").Body)))
                using (var archive = new Bitmap(new MemoryStream(site.Get("/Comics/book.cbz.thm").Body)))
                {
                    Assert.Equal(new Size(400, 400), folder.Size);
                    Assert.Equal(new Size(400, 400), archive.Size);
                    // Blue at x=10 means the red left half was cut away and the right half fills
                    // the square.
                    Assert.Equal(Color.Blue.ToArgb(), folder.GetPixel(10, 200).ToArgb());
                    Assert.Equal(Color.Lime.ToArgb(), archive.GetPixel(200, 200).ToArgb());
                }
            }
        }

        [Fact]
        public void PasswordNeedsBasicAuth()
        {
            using (var site = new Site())
            {
                site.Start("secret");
                // A request with no Authorization header and one with the wrong password are both
                // refused with 401; the user name sent is AirComix.
                Assert.Equal(401, site.Get("/").Status);
                Assert.Equal(401, site.Get("/", "AirComix", "wrong").Status);
                Assert.Equal(200, site.Get("/", "AirComix", "secret").Status);
            }
        }

        [Fact]
        public void ClimbingUnknownRootAndMissingPageGiveNoContent()
        {
            using (var site = new Site())
            {
                site.Start();
                // Climbing out with .., an unknown root and a missing file are each expected to
                // give 204 No Content.
                Assert.Equal(204, site.Get("/Comics/..").Status);
                Assert.Equal(204, site.Get("/Nowhere").Status);
                Assert.Equal(204, site.Get("/Comics/missing.png").Status);
            }
        }

        [Fact]
        public void SettingsAreKeptInOptionsFile()
        {
            using (var site = new Site())
            {
                // No Start here: a second server reads the values back, so each setter is expected
                // to save options.json at once.
                var server = new AirComixServer();
                server.Port = 1234;
                server.Password = "pw";
                server.AllowDownload = true;
                server.AddSharedFolder("/x/A");
                server.AddSharedFolder("/x/B");
                // Adding /x/A a second time keeps only one copy.
                server.AddSharedFolder("/x/A");
                server.RemoveSharedFolder("/x/B");
                var again = new AirComixServer();
                Assert.Equal(1234, again.Port);
                Assert.Equal("pw", again.Password);
                Assert.True(again.AllowDownload);
                Assert.Equal(new[] { "/x/A" }, again.SharedFolders);
            }
        }

        [Fact]
        public void StartMapsPortOnRouter()
        {
            Mono.Nat.INatDevice router = null;
            // The handler is hooked first because the stub's discovery raises DeviceFound at once,
            // handing over its in-memory router.
            Mono.Nat.NatUtility.DeviceFound += (sender, args) => router = args.Device;
            AirComixServerTool.FindUPNPDevice();
            using (var site = new Site())
            {
                var server = site.Start();
                // In the stub, an unmapped port gives a mapping with PublicPort -1, so a match
                // proves Start mapped the server's port.
                Assert.Equal(server.Port, router.GetSpecificMapping(Mono.Nat.Protocol.Tcp, server.Port).PublicPort);
            }
        }

        [Fact]
        public void LogFileGetsRequestLines()
        {
            // Log is turned on through options.json before the server is made.
            using (var site = new Site("{ \"Log\": true }"))
            {
                site.Start();
                site.Get("/Comics");
                // The log is named by today's date and lies in the current directory, which Site
                // set to Root.
                string log = Path.Combine(site.Root, DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                // A line holds the caller's address, a tab and the path; the write may come after
                // the reply, so the test polls.
                Site.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("127.0.0.1\t/Comics"));
            }
        }
    }
}
