using System;
using System.IO;
using System.Xml.Serialization;

namespace DralaRex.Utility
{
    public class AppSettings
    {
        public bool UseWeb;
        public bool SupportTCP;
        public string DNSClientID;
        public int UDPPort;
        public int TCPPort;
        public string DNSServerIP;
        public int DNSServerPort;
        public string ConnectionString;
    }

    /// <summary>
    /// The settings, read once from AppSettings.xml beside the program.
    /// </summary>
    public class ApplicationSettings
    {
        public static readonly ApplicationSettings Instance = new ApplicationSettings();

        public AppSettings AppSettings;

        private ApplicationSettings()
        {
            using (FileStream stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "AppSettings.xml")))
                AppSettings = (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(stream);
        }
    }
}
