/*
 * Signs XML and PDF documents with a certificate from the current user's personal store, checks
 * XML signatures and reads the signer's certificate. Each public call opens the store read-only
 * for the lookup, and FindCertificate picks the certificate by subject. XML is signed as an
 * enveloped RSA-SHA256 signature, and with XAdES an object of signed qualifying properties is
 * added first; XadesSignedXml lets that object's reference resolve. Every private-key operation
 * runs inside Run, which turns the two cancellation HResults into UserBreakException and lets all
 * other failures pass through.
 */
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using Sign.Util.Exceptions;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Sign.Util
{
    public class QualifiedSign
    {
        public enum SignStandard
        {
            XmlDsig = 0,
            XAdES = 1
        }

        private const string XadesNamespaceUrl = "http://uri.etsi.org/01903/v1.3.2#";
        /// <summary>
        /// unchecked is needed because these hex literals exceed int.MaxValue; Run compares them
        /// with CryptographicException.HResult.
        /// </summary>
        private const int ScardCancelledByUser = unchecked((int)0x8010006E);
        private const int ErrorCancelled = unchecked((int)0x800704C7);

        /// <summary>
        /// With onlyProtected false every store certificate is returned; with true only those for
        /// which IsKeyProtected holds.
        /// </summary>
        public X509Certificate2[] GetAllCertificate(bool onlyProtected)
        {
            using (var store = OpenStore())
            {
                return store.Certificates.Where(c => !onlyProtected || IsKeyProtected(c)).ToArray();
            }
        }

        /// <summary>
        /// Changes the given document in place and returns that same instance, with the Signature
        /// element appended as the root's last child.
        /// </summary>
        public XmlDocument SignXml(XmlDocument document, string certificateSubject, SignStandard signStandard)
        {
            var certificate = FindCertificate(certificateSubject);
            var signedXml = new XadesSignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));

            // An empty URI covers the whole document, and the enveloped transform drops the
            // Signature element before digesting, so appending it after signing leaves the digest
            // valid.
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            // This has to come before ComputeSignature, because the digest of the SignedProperties
            // reference is computed there.
            if (signStandard == SignStandard.XAdES)
                AddQualifyingProperties(signedXml, certificate);

            Run(signedXml.ComputeSignature);
            // The signature element is imported as a deep copy so that it belongs to document
            // before it is appended.
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));

            return document;
        }

        /// <summary>
        /// Only the first ds:Signature element counts; a document without one gives false instead
        /// of an exception.
        /// </summary>
        public bool VerifyXml(XmlDocument document) => LoadSignature(document)?.CheckSignature() ?? false;

        /// <summary>
        /// Reads the first X509 certificate from KeyInfo without checking the signature itself.
        /// </summary>
        public X509Certificate2 GetCertificateFromXml(XmlDocument document)
        {
            var signedXml = LoadSignature(document) ?? throw new NoValidXmlException("Document is not signed");

            return signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>()).FirstOrDefault()
                ?? throw new NoValidXmlException("Signature holds no certificate");
        }

        public byte[] SignPdf(byte[] pdf, string certificateSubject)
        {
            var certificate = FindCertificate(certificateSubject);

            using (var input = new MemoryStream(pdf))
            using (var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
            using (var output = new MemoryStream())
            {
                // The handler signs while the document is saved, so Run wraps Save and not this
                // call.
                DigitalSignatureHandler.ForDocument(document, new PdfSharpDefaultSigner(certificate, PdfMessageDigestType.SHA256, null), new DigitalSignatureOptions());
                Run(() => document.Save(output));

                // The input array stays unchanged; the signed PDF is a new array.
                return output.ToArray();
            }
        }

        private static X509Store OpenStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store;
        }

        /// <summary>
        /// A key counts as protected when exporting it to PKCS#12 throws CryptographicException; a
        /// certificate with no private key never counts, and other exception types propagate.
        /// </summary>
        private static bool IsKeyProtected(X509Certificate2 certificate)
        {
            if (!certificate.HasPrivateKey)
                return false;

            try
            {
                certificate.Export(X509ContentType.Pkcs12);
                return false;
            }
            catch (CryptographicException)
            {
                return true;
            }
        }

        private static X509Certificate2 FindCertificate(string certificateSubject)
        {
            using (var store = OpenStore())
            {
                // A CN matches by name, the whole Subject that GetAllCertificate lists by distinguished name.
                return store.Certificates.Find(X509FindType.FindBySubjectName, certificateSubject, false)
                    .Concat(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificateSubject, false))
                    .FirstOrDefault(c => c.HasPrivateKey) ?? throw new NoCertificateException();
            }
        }

        /// <summary>
        /// Only the two cancellation HResults are translated; any other exception propagates
        /// unchanged.
        /// </summary>
        private static void Run(Action sign)
        {
            try
            {
                sign();
            }
            catch (CryptographicException e) when (e.HResult == ScardCancelledByUser || e.HResult == ErrorCancelled)
            {
                throw new UserBreakException();
            }
        }

        private static SignedXml LoadSignature(XmlDocument document)
        {
            // Takes the first Signature in the XML-DSig namespace anywhere in the document.
            var signature = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            if (signature == null)
                return null;

            // A plain SignedXml is enough here: once the signature has been appended, the
            // SignedProperties element with its Id is part of the document.
            var signedXml = new SignedXml(document);
            signedXml.LoadXml(signature);
            return signedXml;
        }

        private static void AddQualifyingProperties(SignedXml signedXml, X509Certificate2 certificate)
        {
            // A fresh GUID per signing keeps the Ids unique; Target points at the Signature Id set
            // below.
            var signatureId = "Signature-" + Guid.NewGuid();
            var propertiesId = signatureId + "-SignedProperties";
            // The leading zero keeps the hex value positive: "8A" alone parses as -118, while
            // "08A" gives 138.
            var serialNumber = BigInteger.Parse("0" + certificate.SerialNumber, NumberStyles.HexNumber);
            var properties = new XmlDocument();
            // The issuer is escaped because a name may contain characters such as an ampersand;
            // the digest is the base64 SHA-256 of the certificate's DER bytes, and the signing
            // time is in UTC.
            properties.LoadXml(
                $"<Object xmlns=\"{SignedXml.XmlDsigNamespaceUrl}\" xmlns:ds=\"{SignedXml.XmlDsigNamespaceUrl}\">" +
                $"<xades:QualifyingProperties xmlns:xades=\"{XadesNamespaceUrl}\" Target=\"#{signatureId}\">" +
                $"<xades:SignedProperties Id=\"{propertiesId}\"><xades:SignedSignatureProperties>" +
                $"<xades:SigningTime>{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</xades:SigningTime>" +
                "<xades:SigningCertificate><xades:Cert><xades:CertDigest>" +
                $"<ds:DigestMethod Algorithm=\"{SignedXml.XmlDsigSHA256Url}\"/>" +
                $"<ds:DigestValue>{Convert.ToBase64String(SHA256.HashData(certificate.RawData))}</ds:DigestValue>" +
                "</xades:CertDigest><xades:IssuerSerial>" +
                $"<ds:X509IssuerName>{SecurityElement.Escape(certificate.Issuer)}</ds:X509IssuerName>" +
                $"<ds:X509SerialNumber>{serialNumber}</ds:X509SerialNumber>" +
                "</xades:IssuerSerial></xades:Cert></xades:SigningCertificate>" +
                "</xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties></Object>");

            var dataObject = new DataObject();
            // The Object root's children become the content of the data object.
            dataObject.LoadXml(properties.DocumentElement);
            signedXml.Signature.Id = signatureId;
            signedXml.AddObject(dataObject);

            // Exclusive canonicalization digests the SignedProperties element, which is found
            // through XadesSignedXml.GetIdElement.
            var reference = new Reference("#" + propertiesId) { Type = "http://uri.etsi.org/01903#SignedProperties" };
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);
        }

        // SignedXml looks up an Id in the signed document only; the SignedProperties stand in a data object of the signature.
        private class XadesSignedXml : SignedXml
        {
            public XadesSignedXml(XmlDocument document) : base(document)
            {
            }

            /// <summary>
            /// Searches the document first and then each data object's owner document, returning
            /// the first match or null.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue) =>
                base.GetIdElement(document, idValue)
                ?? Signature.ObjectList.OfType<DataObject>().Select(o => base.GetIdElement(o.GetXml().OwnerDocument, idValue)).FirstOrDefault(e => e != null);
        }
    }
}
