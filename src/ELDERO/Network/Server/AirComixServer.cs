/*
 * Serves comic and image collections over HTTP from a set of shared folders, including images
 * stored inside archive files. Each request goes through Responder, which logs it and then calls
 * AirComixResponder. AirComixResponder checks Basic authentication and maps the URL's first
 * segment to a shared folder. It then sends a folder or archive listing, an image, or a PNG
 * thumbnail, or a 204 status. Settings live in an options object loaded from file and saved by
 * each public setter. The cached root names, welcome text and thumbnails are shared state: the
 * setters clear the first two, and each generated thumbnail is stored by request URL.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using SharpCompress.Archives;
using System.Drawing;
using System.Drawing.Imaging;
using ELDERO.MiniDB;

namespace ELDERO.Network.Server
{
    public class AirComixServer : HttpServer102
    {
        /// <summary>
        /// Shape of a JSON listing: serializes as {"Directories":[...],"Files":[...]}, with both
        /// lists present even when empty.
        /// </summary>
        public class AirComixFolder
        {
            public List<string> Directories = new List<string>();
            public List<string> Files = new List<string>();
        }

        /// <summary>
        /// Index 0 ('/') and index 1 ('\\') are both read directly by MakeZipList when checking the
        /// character after an archive prefix.
        /// </summary>
        static char[] PathSeparatorArray = new char[] { '/', '\\' };
        /// <summary>
        /// Loaded once when the server is constructed; Port, Password, AllowDownload and the folder
        /// methods write changes back through options.Save().
        /// </summary>
        AirComixOptions options = AirComixOptions.FromFile();
        public const string PageCounter = "Page";

        /// <summary>
        /// Counts only successfully sent page images, because SendImageResponse increments it just
        /// when bytes were read.
        /// </summary>
        public long TotalPages { get { return Counter102.GetValue(PageCounter); } }
        /// <summary>
        /// Divides by the base class's ElapsedHours, returning 0 while no time has elapsed; e.g.
        /// 300 pages over 1.5 hours gives 200.
        /// </summary>
        public double PagePerHour
        {
            get
            {
                if (ElapsedHours == 0)
                    return 0;
                return TotalPages / ElapsedHours;
            }
        }

        /// <summary>
        /// Decimal megabytes of written bytes, e.g. 2,500,000 bytes gives 2.5.
        /// </summary>
        public double TotalMega
        {
            get
            {
                return Counter102.GetValue(CounterNames.WriteByte) / (double)1000000;
            }
        }

        public double MegaPerHour
        {
            get
            {
                if (ElapsedHours == 0)
                    return 0;
                return TotalMega / ElapsedHours;
            }
        }

        Dictionary<String, String> supportedImageTable = new Dictionary<string, string>();
        Dictionary<String, String> supportedZipTable = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the raw request URL and filled only by SendThumbnailResponse, so a repeat
        /// request skips path resolution and image decoding; nothing in this class removes entries.
        /// </summary>
        ConcurrentDictionary<String, Byte[]> thumbnailCache = new ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// Extension tables are keyed in lower case, matching the ToLower() calls in IsImageFile
        /// and IsZipFile; the responder is registered last, after the tables and the page counter
        /// exist.
        /// </summary>
        public AirComixServer()
        {
            supportedImageTable.Add(".jpg", "image/jpeg");
            supportedImageTable.Add(".jpeg", "image/jpeg");
            supportedImageTable.Add(".bmp", "image/bmp");
            supportedImageTable.Add(".gif", "image/gif");
            supportedImageTable.Add(".tif", "image/tiff");
            supportedImageTable.Add(".tiff", "image/tiff");
            supportedImageTable.Add(".png", "image/png");

            supportedZipTable.Add(".cbz", "zip");
            supportedZipTable.Add(".zip", "zip");
            supportedZipTable.Add(".rar", "rar");
            supportedZipTable.Add(".cbr", "rar");
            supportedZipTable.Add(".7z", "7zip");
            supportedZipTable.Add(".tar", "tar");
            supportedZipTable.Add(".gz", "gzip");
            supportedZipTable.Add(".bz2", "bzip2");

            ClientBufferSize = 16000000;
            ClientPoolSize = 1;
            LimitConcurrentClient = false;

            Counter102.AddCounter(PageCounter);
            if (options.Log)
                Logger102.UseDailyLogFile(Directory.GetCurrentDirectory());
            SetResponder(Responder);
        }

        /// <summary>
        /// Decodes the Base64 part after "Basic " and requires exactly one ':' so that it splits
        /// into two parts; a malformed Base64 string throws, which AirComixResponder catches by
        /// returning false.
        /// </summary>
        bool CheckBasicAuth(HttpClient102 client, string user, string password)
        {
            string authentication;
            if (client.HeaderValues.TryGetValue("Authorization", out authentication) && authentication.StartsWith("Basic "))
            {
                string base64 = authentication.Substring(6);
                byte[] bytes = Convert.FromBase64String(base64);
                string plainString = Encoding.Default.GetString(bytes);
                string[] components = plainString.Split(':');
                if (components.Length != 2)
                    return false;
                return components[0] == user && components[1] == password;
            }
            else
                return false;
        }

        /// <summary>
        /// Maps a URL to a filesystem path by replacing its first segment with the shared folder
        /// whose last path component matches. Example: folder "C:\Comics" gives root "Comics", and
        /// "/Comics/a/b.jpg" becomes "C:\Comics/a/b.jpg". Returns "" for the root, and null for
        /// ".." or an unknown root.
        /// </summary>
        string AbsolutePathFromRequestUrl(string URL)
        {
            if (URL.Length == 0)
                return "";
            if (URL == "/")
                return "";
            string[] requestArray = PathComponent(URL);
            // Rejecting any ".." segment keeps the resolved path under a shared folder.
            if (requestArray.Contains(".."))
                return null;
            string firstChild = requestArray[0];

            int rootIndex;

            // Check for thumbnail request
            if (firstChild.EndsWith(".thm"))
            {
                firstChild = firstChild.Remove(firstChild.Length - 4);
                // RootNameList is built in SharedFolders order, so its index selects the matching
                // folder; with two folders of the same last name, IndexOf picks the first.
                rootIndex = RootNameList.IndexOf(firstChild);
                if (rootIndex == -1)
                    return null;
                return SharedFolders[rootIndex] + ".thm";
            }

            rootIndex = RootNameList.IndexOf(firstChild);
            if (rootIndex == -1)
                return null;
            requestArray[0] = SharedFolders[rootIndex];

            // Segments after the root are joined with '/', which is why the archive helpers search
            // for patterns like ".cbz/".
            return string.Join("/", requestArray);
        }

        string welcomeMessage;
        string WelcomeMessage
        {
            get
            {
                // Built once and reused; the AllowDownload setter clears it so the next read
                // reflects the new value, while autoResizing is always reported as false.
                if (welcomeMessage == null)
                    welcomeMessage = string.Format("Hello!\r\nallowDownload={0}\r\nautoResizing={1}\r\nminVersion=1.3\r\nsupportJson=True", AllowDownload, false);
                return welcomeMessage;
            }
        }

        string[] PathComponent(string path)
        {
            // Empty entries are dropped, so leading, trailing or doubled separators produce no
            // blank segments.
            return path.Split(PathSeparatorArray, StringSplitOptions.RemoveEmptyEntries);
        }

        string GetLastPathComponent(string path)
        {
            return PathComponent(path).Last();
        }

        List<string> rootNameList;
        /// <summary>
        /// Lazily built from the last component of each shared folder; AddSharedFolder and
        /// RemoveSharedFolder reset it to null so it is rebuilt on the next use.
        /// </summary>
        List<string> RootNameList
        {
            get
            {
                if (rootNameList == null)
                {
                    rootNameList = new List<string>();
                    List<string> all = new List<string>(SharedFolders);
                    foreach (string folder in all)
                    {
                        string name = GetLastPathComponent(folder);
                        rootNameList.Add(name);
                    }
                }
                return rootNameList;
            }
        }

        /// <summary>
        /// The order of checks matters: authentication, then the welcome text, then the thumbnail
        /// cache, then path resolution. After that come ".thm" before image files, and images
        /// before directories and archives, so a path such as "book.cbz/p.jpg" is served as an
        /// image. Any exception returns false, which makes Responder close the connection.
        /// </summary>
        bool AirComixResponder(HttpClient102 client)
        {
            try
            {
                // An empty or null password turns authentication off; otherwise the user name must
                // be "AirComix".
                if (Password.Length > 0 && !CheckBasicAuth(client, "AirComix", Password))
                    return client.Response(401);
                string requestUrl = client.RequestUrl;
                if (requestUrl == "/welcome.102")
                    return client.Response(WelcomeMessage);
                if (thumbnailCache.ContainsKey(requestUrl))
                    return client.ResponseBinary(thumbnailCache[requestUrl]);
                string absolutePath = AbsolutePathFromRequestUrl(requestUrl);
                if (absolutePath == null)
                    return client.Response(204);

                bool json = false;
                if (client.GetValues.ContainsKey("json"))
                    json = true;

                if (absolutePath == "")
                    return client.Response(MakeRootList(json));

                // Thumb nail:
                if (absolutePath.EndsWith(".thm"))
                    return SendThumbnailResponse(client, absolutePath);

                if (IsImageFile(absolutePath))
                    return SendImageResponse(client, absolutePath);

                if (Directory.Exists(absolutePath))
                    return client.Response(MakeList(absolutePath, json));

                if (IsZippedFolder(absolutePath))
                {
                    var retString = MakeZipList(absolutePath, json);
                    if (retString == null)
                        return client.Response(204);

                    return client.Response(retString);
                }
                return client.Response(204);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs for each request; a false result from AirComixResponder means the client is closed
        /// rather than answered.
        /// </summary>
        void Responder(HttpClient102 client)
        {
            if (options.Log)
            {
                string logMessage = string.Format("{0}\t{1}", client.RemoteIPAddress, client.RequestUrl);
                Logger102.WriteLine(logMessage);
            }
        
            if (!AirComixResponder(client))
                client.Close();
        }

        /// <summary>
        /// Plain form is one root name per line, each ending in "\n"; the JSON form puts the names
        /// under Directories and leaves Files empty.
        /// </summary>
        string MakeRootList(bool json)
        {
            if (json == false)
                return string.Join("\n", RootNameList) + "\n";

            AirComixFolder root = new AirComixFolder();
            root.Directories = RootNameList;
                
            return Newtonsoft.Json.JsonConvert.SerializeObject(root);
        }

        /// <summary>
        /// Lists one level inside an archive. Example: internal path "ch1" and entry
        /// "ch1/sub/p.jpg" leave "/sub/p.jpg", which adds directory "sub", while entry "ch1/p.jpg"
        /// adds file "p.jpg". Returns null for an empty archive or on any exception, which the
        /// caller turns into a 204.
        /// </summary>
        string MakeZipList(string absolutePath, bool json)
        {
            try
            {
                string internalPath = GetZippedFileName(absolutePath);
                string physicalPath = GetZipFileName(absolutePath);

                List<string> dirList = new List<string>();
                List<string> fileList = new List<string>();

                using (IArchive archive = ArchiveFactory.Open(physicalPath))
                {
                    if (archive == null)
                        return null;
                    if (archive.TotalSize == 0)
                        return null;
                    foreach (IArchiveEntry entry in archive.Entries)
                    {
                        string filePath = entry.Key;
                        if (internalPath.Length > 0)
                        {
                            // Entry keys are compared as stored, without the separator
                            // normalization used in GetUnzippedStream.
                            if(!filePath.StartsWith(internalPath))
                                continue;

                            filePath = filePath.Remove(0, internalPath.Length);
                            if(filePath.Length == 0)
                                continue;
                            char firstChar = filePath[0];
                            // Requiring a separator right after the prefix keeps "ch10/..." from
                            // matching internal path "ch1".
                            if(firstChar != PathSeparatorArray[0] && firstChar != PathSeparatorArray[1])
                                continue;
                        }
                        string[] components = PathComponent(filePath);
                        // An entry that lies deeper than this level contributes only its first
                        // segment as a directory, added once.
                        if (components.Length > 1)
                        {
                            string dir = components[0];
                            if (dirList.Contains(dir) == false && dir != "/")
                                dirList.Add(dir);
                        }
                        else
                        {
                            if (components.Length == 1) // make sure last component is last-level directory or file name
                                filePath = components[0];

                            if (IsImageFile(filePath))
                                fileList.Add(filePath);
                        }
                    }
                }

                if (json == false)
                {
                    StringBuilder bd = new StringBuilder();
                    foreach (string dirName in dirList)
                    {
                        bd.AppendFormat("{0}\n", dirName);
                    }
                    foreach (string fileName in fileList)
                    {
                        bd.AppendFormat("{0}\n", fileName);
                    }
                    return bd.ToString();
                }

                AirComixFolder folder = new AirComixFolder();
                folder.Directories = dirList;
                folder.Files = fileList;

                return Newtonsoft.Json.JsonConvert.SerializeObject(folder);            
            }
            catch (Exception)
            {
                return null;
            }
        }

        bool IsZipFile(string path)
        {
            return supportedZipTable.ContainsKey(Path.GetExtension(path).ToLower());
        }

        /// <summary>
        /// True when the path runs through an archive, i.e. contains ".ext/" for any listed
        /// extension, ignoring case; IsZipFile instead tests whether the path itself ends in an
        /// archive extension.
        /// </summary>
        bool IsZippedFile(string filePath)
        {
            foreach (string zipExtension in supportedZipTable.Keys)
            {
                var pattern = string.Format("{0}/", zipExtension);
                int zipNameIndex = filePath.LastIndexOf(pattern, StringComparison.CurrentCultureIgnoreCase);
                if (zipNameIndex != -1)
                    return true;
            }
            return false;
        }

        bool IsZippedFolder(string path)
        {
            if (IsZipFile(path))
                return true;
            if (IsZippedFile(path))
                return true;
            return false;
        }

        bool IsImageFile(string path)
        {
            return supportedImageTable.ContainsKey(Path.GetExtension(path).ToLower());
        }

        /// <summary>
        /// Returns the archive's own path by cutting after the first listed extension whose ".ext/"
        /// pattern occurs. Example: "C:/C/book.cbz/ch1/p.jpg" gives "C:/C/book.cbz"; a path without
        /// a pattern is returned unchanged.
        /// </summary>
        string GetZipFileName(string filePath)
        {
            int zipNameIndex = -1;
            int extensionLength = 4;
            foreach (string zipExtension in supportedZipTable.Keys)
            {
                var pattern = string.Format("{0}/", zipExtension);
                zipNameIndex = filePath.LastIndexOf(pattern, StringComparison.CurrentCultureIgnoreCase);
                if (zipNameIndex != -1)
                {
                    extensionLength = zipExtension.Length;
                    break;
                }
            }

            if (zipNameIndex == -1)
                return filePath;
            return filePath.Remove(zipNameIndex + extensionLength);
        }

        /// <summary>
        /// Companion of GetZipFileName using the same search: returns the part after ".ext/", e.g.
        /// "ch1/p.jpg", or "" when the path names the archive itself.
        /// </summary>
        string GetZippedFileName(string filePath)
        {
            int zipNameIndex = -1;
            int extensionLength = 4;
            foreach (string zipExtension in supportedZipTable.Keys)
            {
                var pattern = string.Format("{0}/", zipExtension);
                zipNameIndex = filePath.LastIndexOf(pattern, StringComparison.CurrentCultureIgnoreCase);
                if (zipNameIndex != -1)
                {
                    extensionLength = zipExtension.Length;
                    break;
                }
            }

            if (zipNameIndex == -1)
                return "";

            return filePath.Substring(zipNameIndex + extensionLength + 1);
        }

        /// <summary>
        /// Archive files are listed as directories so a client can browse into them. Directories
        /// come first, then images, both in filesystem enumeration order; other files are left out.
        /// </summary>
        string MakeList(string absolutePath, bool json)
        {
            List<string> dirList = new List<string>();
            List<string> fileList = new List<string>();

            String[] dirs = Directory.GetDirectories(absolutePath);
            foreach (string dir in dirs)
            {
                dirList.Add(Path.GetFileName(dir));
            }

            String[] files = Directory.EnumerateFiles(absolutePath, "*.*", SearchOption.TopDirectoryOnly).ToArray();
            foreach (string file in files)
            {
                if (IsZipFile(file))
                    dirList.Add(Path.GetFileName(file));
                else if (IsImageFile(file))
                    fileList.Add(Path.GetFileName(file));
            }

            if (json == false)
            {
                StringBuilder bd = new StringBuilder();
                foreach (string dirName in dirList)
                {
                    bd.AppendFormat("{0}\n", dirName);
                }
                foreach (string fileName in fileList)
                {
                    bd.AppendFormat("{0}\n", fileName);
                }
                return bd.ToString();
            }

            AirComixFolder folder = new AirComixFolder();
            folder.Directories = dirList;
            folder.Files = fileList;
            return Newtonsoft.Json.JsonConvert.SerializeObject(folder);
        }

        /// <summary>
        /// Finds the entry whose normalized key ('\\' replaced with '/', leading '/' removed)
        /// equals the internal path exactly. Returns its contents in a new stream that the caller
        /// must dispose, or null if there is no match or the entry exceeds int.MaxValue bytes.
        /// </summary>
        MemoryStream GetUnzippedStream(string absolutePath)
        {
            string internalPath = GetZippedFileName(absolutePath);
            string physicalPath = GetZipFileName(absolutePath);

            using (IArchive archive = ArchiveFactory.Open(physicalPath))
            {
                if (archive == null)
                    return null;

                foreach (IArchiveEntry entry in archive.Entries)
                {
                    string name = entry.Key.Replace('\\', '/').TrimStart('/');
                    if (name == internalPath)
                    {
                        if (entry.Size > int.MaxValue)
                            return null;

                        int length = (int)entry.Size;
                        var stream = new MemoryStream(length);
                        entry.WriteTo(stream);
                        // The stream's position is left at the end; GetImageBytes uses ToArray,
                        // which ignores position.
                        return stream;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads an image from disk directly, or from inside an archive when the path runs through
        /// one; any exception yields null, which SendImageResponse answers with 204.
        /// </summary>
        byte[] GetImageBytes(HttpClient102 client, string absolutePath)
        {
            MemoryStream stream = null;
            bool isZippedFile = IsZippedFile(absolutePath);
            try
            {
                if (isZippedFile == false)
                {
                    return File.ReadAllBytes(absolutePath);
                }

                stream = GetUnzippedStream(absolutePath);

                if (stream != null)
                    return stream.ToArray();

                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        bool SendImageResponse(HttpClient102 client, string absolutePath)
        {
            byte[] bytes = GetImageBytes(client, absolutePath);
            if (bytes != null)
            {
                Counter102.Increment(PageCounter);
                return client.ResponseBinary(bytes);
            }

            return client.Response(204);
        }

        /// <summary>
        /// Picks the cover source for a thumbnail: an archive or a path inside one goes to the
        /// archive search, anything else to the directory search.
        /// </summary>
        Image GetFirstImageOf(string thumbnailPath)
        {
            if (IsZippedFolder(thumbnailPath)) // need to unzip
                return GetFirstImageOfZipFile(thumbnailPath);
            return GetFirstImageOfDirectory(thumbnailPath);
        }

        /// <summary>
        /// Makes two passes. The first looks for an image directly at the internal path's level;
        /// the second, used only if the first finds none, takes the first image entry anywhere in
        /// the archive. Each hit is decoded and copied into a new Bitmap so it survives disposal of
        /// the stream and archive.
        /// </summary>
        Image GetFirstImageOfZipFile(string path)
        {
            string physicalPath = GetZipFileName(path);
            string internalPath = GetZippedFileName(path);

            using (IArchive archive = ArchiveFactory.Open(physicalPath))
            {
                foreach (IArchiveEntry entry in archive.Entries)
                {
                    if (entry.IsDirectory)
                        continue;

                    string filePath = entry.Key.Replace('\\', '/').TrimStart('/');

                    if (internalPath.Length > 0)
                    {
                        if (!filePath.StartsWith(internalPath))
                            continue;

                        filePath = filePath.Remove(0, internalPath.Length);
                    }
                    string[] components = PathComponent(filePath);
                    if (components.Length > 1)
                    {
                        continue;
                    }
                    if (components.Length == 1) // make sure last component is last-level directory or file name
                        filePath = components[0];

                    if (IsImageFile(filePath))
                    {
                        using (var fileMemoryStream = new MemoryStream((int)entry.Size))
                        {
                            entry.WriteTo(fileMemoryStream);
                            fileMemoryStream.Position = 0;
                            using (Image image = Image.FromStream(fileMemoryStream))
                                return new Bitmap(image);
                        }
                    }
                }


                foreach (IArchiveEntry entry in archive.Entries)
                { 
                    if (entry.IsDirectory)
                        continue;
                    
                    // the case where no first-level directory is found.
                    string filePath = entry.Key;
                    if (IsImageFile(filePath))
                    {
                        using (var fileMemoryStream = new MemoryStream((int)entry.Size))
                        {
                            entry.WriteTo(fileMemoryStream);
                            fileMemoryStream.Position = 0;
                            using (Image image = Image.FromStream(fileMemoryStream))
                                return new Bitmap(image);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Prefers an image in the folder itself; otherwise walks all subfolders and returns the
        /// first image or archive in enumeration order. For an archive it returns that archive's
        /// cover. The returned image is disposed by SendThumbnailResponse.
        /// </summary>
        Image GetFirstImageOfDirectory(string thumbnailPath)
        {
            if (Directory.Exists(thumbnailPath) == false)
                return null;

            String[] files = Directory.EnumerateFiles(thumbnailPath, "*.*", SearchOption.TopDirectoryOnly).ToArray();
            foreach(String file in files)
            {
                if (IsImageFile(file))
                    return Image.FromFile(file);
            }

            files = Directory.EnumerateFiles(thumbnailPath, "*.*", SearchOption.AllDirectories).ToArray();
            foreach(String file in files)
            {
                if (IsImageFile(file))
                    return Image.FromFile(file);
                if (IsZipFile(file)) // found zip file
                    return GetFirstImageOfZipFile(file);
            }

            return null;
        }

        /// <summary>
        /// Strips the four-character ".thm" suffix to find the source. A wider-than-tall cover is
        /// cut to its right half first, e.g. 1600x1000 crops to x=800, width 800. The result is
        /// scaled to 400x400 regardless of aspect ratio, encoded as PNG and cached under the
        /// request URL.
        /// </summary>
        bool SendThumbnailResponse(HttpClient102 client, string absolutePath)
        {
            string thumbnailPath = absolutePath.Substring(0, absolutePath.Length - 4);

            using (Image image = GetFirstImageOf(thumbnailPath))
            {
                if (image != null)
                {
                    Image thumbImage = null;
                    if (image.Width > image.Height)
                    {
                        using (Bitmap newImage = new Bitmap(image))
                        {
                            using (Bitmap cropImage = newImage.Clone(new Rectangle(image.Width / 2, 0, image.Width / 2, image.Height), newImage.PixelFormat))
                            {
                                thumbImage = cropImage.GetThumbnailImage(400, 400, new Image.GetThumbnailImageAbort(dummyCallback), IntPtr.Zero);
                            }
                        }
                    }
                    else
                    {
                        thumbImage = image.GetThumbnailImage(400, 400, new Image.GetThumbnailImageAbort(dummyCallback), IntPtr.Zero);
                    }

                    if (thumbImage != null)
                    {
                        using (thumbImage)
                        {
                            using (MemoryStream stream = new MemoryStream())
                            {
                                thumbImage.Save(stream, ImageFormat.Png);
                                byte[] bytes = stream.ToArray();
                                thumbnailCache[client.RequestUrl] = bytes;
                                return client.ResponseBinary(bytes);
                            }
                        }
                    }
                }
            }

            return client.Response(204);
        }

        /// <summary>
        /// Supplied because GetThumbnailImage requires an abort callback delegate.
        /// </summary>
        bool dummyCallback()
        {
            return true;
        }

        /// <summary>
        /// Tries to update the PIN registration with the current port and, if that fails, checks
        /// the registration; when both report false, DoNetEdit is cleared and saved. Start calls it
        /// without awaiting, so listening starts without waiting for these results.
        /// </summary>
        async private void CheckPinNumber()
        {
            bool updateResult = await AirComixServerTool.UpdatePinNumber(PinNumber, Port, options.Token);
            if (updateResult == false)
            {
                bool registerResult = await AirComixServerTool.CheckPinNumber(PinNumber, options.Token);
                if (registerResult == false)
                {
                    options.DoNetEdit = null;
                    options.Save();
                }
            }
        }

        #region 외부 인터페이스

        /// <summary>
        /// Runs the PIN check and the UPnP update for the configured port before calling the base
        /// Start with that same port.
        /// </summary>
        public bool Start()
        {
            CheckPinNumber();
            AirComixServerTool.UpdateUPNP(options.Port);
            return Start(options.Port);
        }

        public string PinNumber { get { return options.PinNumber; } }
        /// <summary>
        /// Needs at least ten characters, otherwise Substring throws; e.g. "1234567890" becomes
        /// "123-456-7890".
        /// </summary>
        public string DashedPinNumber
        {
            get
            {
                string pincode = PinNumber;
                return string.Format("{0}-{1}-{2}", pincode.Substring(0, 3), pincode.Substring(3, 3), pincode.Substring(6, 4));
            }
        }

        public int Port { get { return options.Port; } set { options.Port = value; options.Save(); } }
        /// <summary>
        /// Null in options reads as empty, which disables the authentication check in
        /// AirComixResponder.
        /// </summary>
        public string Password { get { return options.Password ?? string.Empty; } set { options.Password = value; options.Save(); } }
        public bool AllowDownload { get { return options.AllowDownload; } set { welcomeMessage = null; options.AllowDownload = value; options.Save(); } }
        /// <summary>
        /// Returns the options list itself, so changes to it bypass the rootNameList reset and the
        /// save done by AddSharedFolder and RemoveSharedFolder.
        /// </summary>
        public List<string> SharedFolders { get { return options.SharedFolders; } }
        public void AddSharedFolder(string path)
        {
            rootNameList = null;
            options.AddSharedFolder(path);
            options.Save();
        }
        public void RemoveSharedFolder(string path)
        {
            rootNameList = null;
            options.RemoveSharedFolder(path);
            options.Save();
        }

        #endregion
    }
}
