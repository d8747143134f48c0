// Stand-in for the Rhino.Licensing library's validator, which no package registry serves. Written
// from the add-in's calls, compiled into the add-in (it returns the add-in's own LicenseType). It
// really checks the licence file's XML signature against the public key it is given, and the
// expiry; it makes no keys or licences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Rhino.Licensing
{
    class LicenseExpiredException : Exception
    {
        public LicenseExpiredException(string message) : base(message) { }
    }

    /// <summary>
    /// A licence file: &lt;license id="GUID" type="Standard" expiration="date" other="..."&gt;
    /// &lt;name&gt;...&lt;/name&gt; and an enveloped XML signature.
    /// </summary>
    class LicenseValidator
    {
        readonly string publicKey;
        readonly string licensePath;

        public LicenseValidator(string publicKey, string licensePath)
        {
            this.publicKey = publicKey;
            this.licensePath = licensePath;
        }

        public Guid UserId { get; private set; }
        public string Name { get; private set; }
        public LicenseType LicenseType { get; private set; }
        public IDictionary<string, string> LicenseAttributes { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Throws unless the file is signed with the public key; LicenseExpiredException when it
        /// is past its expiration.
        /// </summary>
        public void AssertValidLicense()
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(licensePath);

            var signature = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signature.Count != 1) { throw new CryptographicException("The license is not signed."); }
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)signature[0]);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                if (!signedXml.CheckSignature(rsa)) { throw new CryptographicException("The license signature is not valid."); }
            }

            XmlElement license = doc.DocumentElement;
            foreach (XmlAttribute attribute in license.Attributes) { LicenseAttributes[attribute.Name] = attribute.Value; }
            UserId = new Guid(license.GetAttribute("id"));
            LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), license.GetAttribute("type"));
            Name = license["name"] == null ? "" : license["name"].InnerText;
            if (DateTime.Parse(license.GetAttribute("expiration")) < DateTime.Now)
            { throw new LicenseExpiredException("The license expired on " + license.GetAttribute("expiration")); }
        }

        public void RemoveExistingLicense()
        {
            if (File.Exists(licensePath)) { File.Delete(licensePath); }
        }
    }
}
