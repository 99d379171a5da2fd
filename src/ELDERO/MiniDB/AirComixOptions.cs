using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using ELDERO.Network.Server;

namespace ELDERO.MiniDB
{
    /// <summary>
    /// The server's settings, kept as JSON in options.json in the current directory.
    /// </summary>
    public class AirComixOptions
    {
        const string FileName = "options.json";
        static Random random = new Random();

        public int Port = 8080;
        public string Password;
        public bool AllowDownload;
        public bool Log;
        public List<string> SharedFolders = new List<string>();
        public string Token;
        /// <summary>
        /// The stored pin ("do not edit"). Null on a first run, or after the pin server refused it.
        /// </summary>
        public string DoNetEdit;

        public static AirComixOptions FromFile()
        {
            if (File.Exists(FileName) == false)
                return new AirComixOptions();
            return JsonConvert.DeserializeObject<AirComixOptions>(File.ReadAllText(FileName));
        }

        public void Save()
        {
            File.WriteAllText(FileName, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// The stored pin. When there is none, a new random 10-digit pin and a new token are made
        /// and saved.
        /// </summary>
        [JsonIgnore]
        public string PinNumber
        {
            get
            {
                if (DoNetEdit == null)
                {
                    StringBuilder pin = new StringBuilder();
                    lock (random)
                    {
                        for (int i = 0; i < 10; i++)
                            pin.Append(random.Next(10));
                    }
                    DoNetEdit = pin.ToString();
                    Token = AirComixServerTool.CalculateMD5Hash(Guid.NewGuid().ToString());
                    Save();
                }
                return DoNetEdit;
            }
        }

        public void AddSharedFolder(string path)
        {
            if (SharedFolders.Contains(path) == false)
                SharedFolders.Add(path);
        }

        public void RemoveSharedFolder(string path)
        {
            SharedFolders.Remove(path);
        }
    }
}
