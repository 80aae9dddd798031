// Stand-in for NSLicensing, the maker's licensing library, which is not in the repo: only the
// members that ADThumbnails calls. A licence or activation text is the base64 of its terms (XML)
// and the base64 of a DSA signature over them, joined by '.'; GetValidTerms and
// GetValidActivationTerms verify that signature with the public key XML that they are handed.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace NSLicensing
{
    public class Licensing
    {
        public abstract class SignedText
        {
            internal byte[] terms, signature;

            public void FromString(string text)
            {
                string[] parts = text.Trim().Split('.');
                if (parts.Length != 2) throw new FormatException("The text holds no signed terms.");
                terms = Convert.FromBase64String(parts[0]);
                signature = Convert.FromBase64String(parts[1]);
            }

            public override string ToString()
            {
                return Convert.ToBase64String(terms) + "." + Convert.ToBase64String(signature);
            }
        }

        public class License : SignedText
        {
            public void ReadFromFile(string path) { FromString(File.ReadAllText(path)); }
            public void SaveToFile(string path) { File.WriteAllText(path, ToString()); }
        }

        public class Activation : SignedText { }

        public class LicenseTerms
        {
            public string UserName;
        }

        public class ActivationTerms
        {
            public string Id;
            /// <summary>A format string that takes the Id.</summary>
            public string ActivationURL;
        }

        public static LicenseTerms GetValidTerms(License license, string publicKeyXml)
        {
            return Verify<LicenseTerms>(license, publicKeyXml);
        }

        public static ActivationTerms GetValidActivationTerms(Activation activation, string publicKeyXml)
        {
            return Verify<ActivationTerms>(activation, publicKeyXml);
        }

        static T Verify<T>(SignedText text, string publicKeyXml)
        {
            if (text.terms == null) throw new FormatException("The text holds no signed terms.");
            using (var dsa = new DSACryptoServiceProvider())
            {
                dsa.FromXmlString(publicKeyXml);
                if (!dsa.VerifyData(text.terms, text.signature)) throw new CryptographicException("The signature does not match the terms.");
            }
            return (T)new XmlSerializer(typeof(T)).Deserialize(new MemoryStream(text.terms));
        }
    }
}
