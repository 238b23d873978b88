namespace DaldaVik
{
    using System.IO;
    using System.Security.Cryptography;
    using System.Xml.Serialization;
    using KeyPair = Microsoft.DevTunnels.Ssh.Algorithms.ECDsa.KeyPair;

    /// <summary>
    /// The server's settings, read from an XML file, and the host key that the server proves
    /// itself with.
    /// </summary>
    public class Settings
    {
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// A relative path lies beside the settings file.
        /// </summary>
        public string HostKeyFile { get; set; }
        public bool VerboseLogging { get; set; }

        /// <summary>
        /// Read from HostKeyFile, or created there (ECDSA nistp384) when the file is missing, so
        /// the key stays the same across restarts.
        /// </summary>
        [XmlIgnore]
        public KeyPair HostKey { get; set; }

        public static Settings Load(string fileName)
        {
            Settings settings;
            using (FileStream stream = File.OpenRead(fileName))
                settings = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);

            string keyFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fileName)), settings.HostKeyFile);
            // Create makes a new key, which a key file, when there is one, replaces.
            ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
            if (File.Exists(keyFile))
                key.ImportFromPem(File.ReadAllText(keyFile));
            else
                File.WriteAllText(keyFile, key.ExportECPrivateKeyPem());
            settings.HostKey = new KeyPair();
            settings.HostKey.ImportParameters(key.ExportParameters(true));
            return settings;
        }
    }
}
