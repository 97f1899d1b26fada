/*
 * Integration tests that host the API in memory and call each endpoint over HTTP. A class fixture
 * shared by every test creates a self-signed RSA certificate, adds it to the current user's
 * personal store for the run and removes it again afterwards. Client builds a fresh client whose
 * configuration overrides the signing standard and the protected-only flag. The tests cover the
 * Swagger document, certificate listing with its CORS answer, XML signing and checking under both
 * standards, the signer lookup, a PDF signature checked independently as CMS, and the error
 * answers.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Pdf;
using Sign.Api.Model;
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Sign.Api.Tests
{
    // Runs the service in memory on a self-signed certificate put into the current user's store for the tests.
    public class ApiTests : IClassFixture<ApiTests.Fixture>
    {
        /// <summary>
        /// The amount 100 is the signed value that the XML test later changes to 900.
        /// </summary>
        private const string Invoice = "<invoice><amount>100</amount></invoice>";
        private readonly Fixture _fixture;

        public ApiTests(Fixture fixture) => _fixture = fixture;

        private X509Certificate2 Certificate => _fixture.Certificate;

        /// <summary>
        /// The CN value alone, used where a certificate is found by name; the signer lookup test
        /// uses the whole Subject instead.
        /// </summary>
        private string CommonName => Certificate.GetNameInfo(X509NameType.SimpleName, false);

        /// <summary>
        /// Each call creates a derived factory; PostConfigure runs after the rest of the
        /// configuration, so these values override what the app configures, with 0 and false as the
        /// defaults.
        /// </summary>
        private HttpClient Client(int signStandard = 0, bool onlyProtectedCertificate = false) =>
            _fixture.Factory.WithWebHostBuilder(builder => builder.ConfigureServices(services =>
                services.PostConfigure<Config.Configuration>(c =>
                {
                    c.SignStandard = signStandard;
                    c.OnlyProtectedCertificate = onlyProtectedCertificate;
                }))).CreateClient();

        private async Task<string> SignXml(HttpClient client, string subject)
        {
            var response = await client.PostAsJsonAsync("api/SignXml", new { certificateSubject = subject, xmlDocument = Invoice });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Returns the body text as it is, and later tests post it back as the document.
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task Swagger_NamesTheFiveOperationsWithTheirSummaries()
        {
            var json = await Client().GetStringAsync("/swagger/v1/swagger.json");

            foreach (var path in new[] { "Certificates", "ValidSignedDocument", "SignAuthor", "SignXml", "SignPDF" })
                Assert.Contains($"\"/api/{path}\"", json);
            // This checks that the PDF operation's summary text reaches the Swagger document.
            Assert.Contains("Podpisz dokument PDF", json);
        }

        [Fact]
        public async Task Certificates_ListsTheStore_OnlyProtectedLeavesOutExportableKeys_AndForeignPagesDontRead()
        {
            var listed = await Client().GetFromJsonAsync<Certificate[]>("api/Certificates");
            var mine = Assert.Single(listed, c => c.Subject == Certificate.Subject);
            Assert.Equal(Certificate.Issuer, mine.Issuer);
            // The API's Expired field carries the certificate's NotAfter.
            Assert.Equal(Certificate.NotAfter, mine.Expired);

            var protectedOnly = await Client(onlyProtectedCertificate: true).GetFromJsonAsync<Certificate[]>("api/Certificates");
            // The fixture's key can be exported, so IsKeyProtected is false and the protected-only
            // listing leaves the certificate out.
            Assert.DoesNotContain(protectedOnly, c => c.Subject == Certificate.Subject);

            foreach (var origin in new[] { "http://localhost", "https://other.example" })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "api/Certificates") { Headers = { { "Origin", origin } } };
                // Only the localhost origin may get an Access-Control-Allow-Origin header.
                Assert.Equal(origin == "http://localhost", (await Client().SendAsync(request)).Headers.Contains("Access-Control-Allow-Origin"));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public async Task SignXml_ChecksTrue_AndFalseOnceASignedValueChanged(int signStandard)
        {
            var client = Client(signStandard);
            var signed = await SignXml(client, CommonName);
            // SignedProperties appear only when the configured standard is 1 (XAdES).
            Assert.Equal(signStandard == 1, signed.Contains("<xades:SignedProperties"));

            Assert.True(await (await client.PostAsJsonAsync("api/ValidSignedDocument", signed)).Content.ReadFromJsonAsync<bool>());
            // Changing the amount changes the enveloped reference's digest, so the check has to
            // answer false.
            var changed = await client.PostAsJsonAsync("api/ValidSignedDocument", signed.Replace(">100<", ">900<"));
            Assert.False(await changed.Content.ReadFromJsonAsync<bool>());
        }

        [Fact]
        public async Task SignAuthor_AnswersTheSigner_FoundByTheWholeSubject()
        {
            var client = Client();
            // The whole comma-separated Subject, so FindCertificate has to match it by
            // distinguished name.
            var signed = await SignXml(client, Certificate.Subject);

            var author = await (await client.PostAsJsonAsync("api/SignAuthor", signed)).Content.ReadFromJsonAsync<Certificate>();
            Assert.Equal(Certificate.Subject, author.Subject);
        }

        [Fact]
        public async Task SignPdf_AnswersAPdfSignedWithTheCertificate()
        {
            // A one-page PDF made with PdfSharp serves as the unsigned input.
            var pdf = new MemoryStream();
            using (var document = new PdfDocument())
            {
                document.AddPage();
                document.Save(pdf);
            }

            var response = await Client().PostAsJsonAsync("api/SignPDF", new { certificateSubject = CommonName, pdfDocument = Convert.ToBase64String(pdf.ToArray()) });
            var signed = await response.Content.ReadFromJsonAsync<byte[]>();

            // Latin1 maps each byte to one character, so string indices equal the byte offsets
            // that ByteRange gives.
            var text = Encoding.Latin1.GetString(signed);
            // The four numbers are offset and length of the two signed spans; for example [0 840
            // 8842 1200] signs bytes 0 to 839 and 8842 to 10041.
            var range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+) (\d+) (\d+) (\d+)").Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            // The hex signature sits between angle brackets at the start of the gap, at offset
            // range[1].
            var contents = Convert.FromHexString(Regex.Match(text.Substring(range[1]), "^<([0-9A-Fa-f]+)>").Groups[1].Value);
            // Take(range[1]) relies on the first span starting at offset 0.
            var signedBytes = signed.Take(range[1]).Concat(signed.Skip(range[2]).Take(range[3])).ToArray();
            // Detached, because the signed bytes are supplied as separate content.
            var cms = new SignedCms(new ContentInfo(signedBytes), true);
            // ReadEncodedValue takes exactly one encoded value and ignores whatever bytes follow
            // it in the reserved space.
            cms.Decode(new AsnReader(contents, AsnEncodingRules.BER).ReadEncodedValue().Span);

            // With true only the signature is checked and chain validation is skipped.
            cms.CheckSignature(true);
            Assert.Equal(Certificate.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }

        [Fact]
        public async Task ErrorPaths_AnswerBadRequest()
        {
            var client = Client();
            var unsigned = await client.PostAsJsonAsync("api/SignAuthor", Invoice);
            Assert.Equal(HttpStatusCode.BadRequest, unsigned.StatusCode);
            // The body carries the NoValidXmlException message from GetCertificateFromXml.
            Assert.Contains("not signed", await unsigned.Content.ReadAsStringAsync());
            // An unsigned document gives false from the check rather than an error.
            Assert.False(await (await client.PostAsJsonAsync("api/ValidSignedDocument", Invoice)).Content.ReadFromJsonAsync<bool>());

            // Covers malformed XML, subjects that match no certificate, an empty subject and an
            // empty PDF, each of which must answer 400.
            var requests = new (string Path, object Body)[]
            {
                ("api/ValidSignedDocument", "<invoice>"),
                ("api/SignAuthor", "<invoice>"),
                ("api/SignXml", new { certificateSubject = CommonName, xmlDocument = "<invoice>" }),
                ("api/SignXml", new { certificateSubject = "CN=Nobody " + Guid.NewGuid(), xmlDocument = Invoice }),
                ("api/SignPDF", new { certificateSubject = "CN=Nobody " + Guid.NewGuid(), pdfDocument = "JVBERi0=" }),
                ("api/SignXml", new { certificateSubject = "", xmlDocument = Invoice }),
                ("api/SignPDF", new { certificateSubject = CommonName, pdfDocument = "" }),
            };
            foreach (var (path, body) in requests)
                Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(path, body)).StatusCode);
        }

        /// <summary>
        /// Built once for the whole test class and disposed after its last test.
        /// </summary>
        public sealed class Fixture : IDisposable
        {
            public Fixture()
            {
                using (var key = RSA.Create(2048))
                {
                    // The GUID keeps the subject unique, so Single and the lookups match only this
                    // certificate; validity starts a day back.
                    var request = new CertificateRequest($"CN=Sign Test {Guid.NewGuid()}, O=Tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
                }

                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // This is the same store that QualifiedSign opens.
                    store.Add(Certificate);
                }
            }

            public X509Certificate2 Certificate { get; }

            public WebApplicationFactory<Program> Factory { get; } = new WebApplicationFactory<Program>();

            /// <summary>
            /// Removing the certificate keeps repeated runs from filling the user's store.
            /// </summary>
            public void Dispose()
            {
                Factory.Dispose();
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(Certificate);
                }
            }
        }
    }
}
