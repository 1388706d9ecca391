using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Licensing
{
    /// <summary>
    /// A licence is an XML document, a License element with a Customer and Feature elements,
    /// signed as a whole with an enveloped RSA XML signature. Only a licence whose signature
    /// verifies against the public key is loaded.
    /// </summary>
    public class LicenseManager
    {
        public static string TimeServer = "pool.ntp.org";
        public static int TimeServerPort = 123;

        private const string DateFormat = "yyyy-MM-ddTHH:mm:ss";

        private readonly string sPublicKey;
        private readonly Camera.CameraControl camera;

        public string CustomerName { get; private set; }
        public List<LicenseFeature> LicenseList { get; private set; }
        /// <summary>
        /// The latest time seen by a licence check. Expiry is judged against it, so setting the
        /// clock back does not revive an expired licence.
        /// </summary>
        public DateTime LastCheck { get; private set; }

        public LicenseManager(string publicKey, Camera.CameraControl camera, DateTime lastCheck)
        {
            sPublicKey = publicKey;
            this.camera = camera;
            LastCheck = lastCheck;
            CustomerName = "";
            LicenseList = new List<LicenseFeature>();
        }

        public bool LoadLicenseFile(string fileName)
        {
            try
            {
                return LoadLicenseString(File.ReadAllText(fileName));
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// A tampered, unsigned, wrongly signed or malformed licence returns false and leaves the
        /// loaded licence unchanged.
        /// </summary>
        public bool LoadLicenseString(string licence)
        {
            try
            {
                XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
                doc.LoadXml(licence);

                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                    return false;
                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)signatures[0]);
                // The one reference must cover the whole document.
                if (signedXml.SignedInfo.References.Count != 1 || ((Reference)signedXml.SignedInfo.References[0]).Uri != "")
                    return false;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(sPublicKey);
                    if (!signedXml.CheckSignature(rsa))
                        return false;
                }

                XmlElement root = doc.DocumentElement;
                if (root.Name != "License")
                    return false;
                List<LicenseFeature> features = new List<LicenseFeature>();
                foreach (XmlElement feature in root.SelectNodes("Feature"))
                {
                    features.Add(new LicenseFeature(
                        feature.GetAttribute("software"),
                        feature.GetAttribute("version"),
                        (LicenseType)Enum.Parse(typeof(LicenseType), feature.GetAttribute("type")),
                        (LicenseIDType)Enum.Parse(typeof(LicenseIDType), feature.GetAttribute("id")),
                        feature.GetAttribute("serial"),
                        DateTime.ParseExact(feature.GetAttribute("expires"), DateFormat, CultureInfo.InvariantCulture)));
                }
                XmlNode customer = root.SelectSingleNode("Customer");
                CustomerName = (customer != null) ? customer.InnerText : "";
                LicenseList = features;
                return true;
            }
            catch (Exception ex) when (ex is XmlException || ex is CryptographicException || ex is ArgumentException || ex is FormatException)
            {
                return false;
            }
        }

        public bool IsValidPC(string serial)
        {
            return serial == MachineFingerPrint.Value();
        }

        public bool IsValidCamera(string serial)
        {
            return camera != null && camera.IsOpen && serial == camera.SerialNumber.ToString();
        }

        /// <summary>
        /// True when the licence lists a feature of this type, whichever machine it names.
        /// </summary>
        public bool HasFeature(LicenseType type)
        {
            return LicenseList.Exists(feature => feature.type == type);
        }

        /// <summary>
        /// True when a feature of this type names this PC or the open camera and expires after
        /// the later of the clock and LastCheck. The check moves LastCheck up to the clock.
        /// </summary>
        public bool HasLicense(LicenseType type)
        {
            DateTime now = DateTime.Now;
            if (now > LastCheck)
                LastCheck = now;
            foreach (LicenseFeature feature in LicenseList)
            {
                if (feature.type != type || feature.expires <= LastCheck)
                    continue;
                if ((feature.id == LicenseIDType.PC && IsValidPC(feature.serial)) ||
                    (feature.id == LicenseIDType.Camera && IsValidCamera(feature.serial)))
                    return true;
            }
            return false;
        }

        public string CreateLicense(string customer, LicenseFeature feature, string privateKey)
        {
            return CreateLicense(customer, new List<LicenseFeature>() { feature }, privateKey);
        }

        /// <summary>
        /// Writes the licence XML and signs it with the given RSA private key (XML form).
        /// </summary>
        public string CreateLicense(string customer, List<LicenseFeature> features, string privateKey)
        {
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            XmlElement root = doc.CreateElement("License");
            doc.AppendChild(root);
            XmlElement customerElement = doc.CreateElement("Customer");
            customerElement.InnerText = customer;
            root.AppendChild(customerElement);
            foreach (LicenseFeature feature in features)
            {
                XmlElement element = doc.CreateElement("Feature");
                element.SetAttribute("software", feature.software);
                element.SetAttribute("version", feature.version);
                element.SetAttribute("type", feature.type.ToString());
                element.SetAttribute("id", feature.id.ToString());
                element.SetAttribute("serial", feature.serial);
                element.SetAttribute("expires", feature.expires.ToString(DateFormat, CultureInfo.InvariantCulture));
                root.AppendChild(element);
            }

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                SignedXml signedXml = new SignedXml(doc) { SigningKey = rsa };
                Reference reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.ComputeSignature();
                root.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Asks the SNTP server TimeServer:TimeServerPort for the time and returns it as local
        /// time. Without an answer within a short timeout, ok is false and the local clock's time
        /// is returned.
        /// </summary>
        public static DateTime GetNetworkTime(out bool ok)
        {
            ok = false;
            try
            {
                byte[] ntpData = new byte[48];
                // Leap indicator 0, version 3, mode 3 (client).
                ntpData[0] = 0x1B;
                using (UdpClient client = new UdpClient())
                {
                    client.Client.ReceiveTimeout = 3000;
                    client.Connect(TimeServer, TimeServerPort);
                    client.Send(ntpData, ntpData.Length);
                    IPEndPoint remote = null;
                    ntpData = client.Receive(ref remote);
                }
                if (ntpData.Length < 48)
                    return DateTime.Now;
                // The transmit time stamp at offset 40: big-endian seconds since 1900 and a
                // 32-bit binary fraction.
                ulong seconds = (ulong)ntpData[40] << 24 | (ulong)ntpData[41] << 16 | (ulong)ntpData[42] << 8 | ntpData[43];
                ulong fraction = (ulong)ntpData[44] << 24 | (ulong)ntpData[45] << 16 | (ulong)ntpData[46] << 8 | ntpData[47];
                double milliseconds = seconds * 1000.0 + fraction * 1000.0 / 0x100000000L;
                DateTime networkTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
                ok = true;
                return networkTime.ToLocalTime();
            }
            catch (SocketException)
            {
                return DateTime.Now;
            }
        }
    }
}
