/*
 * Exposes the signing library over HTTP. It can list usable certificates, check an XML signature,
 * read the signer's certificate from signed XML, and sign XML or base64-encoded PDF content with a
 * certificate picked by subject. Each action first parses or validates its input, then hands the
 * work to a QualifiedSign instance. Known exception types become status codes: bad input and
 * cryptographic errors give 400, a cancelled signing gives 430, and anything else gives 500 with
 * the exception message. Settings are read from the bound Configuration options on each call.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Sign.Api.Config;
using Sign.Api.Model;
using Sign.Util;
using Sign.Util.Exceptions;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Sign.Api.Controllers
{
    [Route("api")]
    [ApiController]
    public class CertificatesController : ControllerBase
    {
        private readonly IOptions<Configuration> _config;
        private readonly IMapper _mapper;
        /// <summary>
        /// Created in the constructor, and ASP.NET Core builds a controller for each request, so
        /// requests never share a QualifiedSign instance.
        /// </summary>
        private readonly QualifiedSign _qualifiedSign;

        public CertificatesController(IOptions<Configuration> config, IMapper mapper)
        {
            _config = config;
            _mapper = mapper;
            _qualifiedSign = new QualifiedSign();
        }

        /// <summary>
        /// Pobierz informację o dostępnych certyfikatach
        /// </summary>
        /// <returns>Certyfikat</returns>
        // GET: api/Certificates
        [HttpGet]
        [Route("Certificates")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(Certificate[]), 200)]
        public ActionResult<Certificate[]> GetCertificates()
        {
            // The OnlyProtectedCertificate setting goes straight through to the library's
            // certificate lookup; when it is absent from configuration the value is false.
            var certificates = _qualifiedSign.GetAllCertificate(_config.Value.OnlyProtectedCertificate);
            // AutoMapper converts the collection one element at a time using CertificateProfile,
            // so each Expired carries that certificate's NotAfter.
            return _mapper.Map<Certificate[]>(certificates);
        }

        /// <summary>
        /// Sprawdz czy podpis na dokumencie jest poprawny
        /// </summary>
        /// <returns>Poprawność podpisu</returns>
        /// <response code="200">Dane zostaną zwrócone</response>
        /// <response code="400">Wielkość dokument xml jest nieprawidłowa</response>
        /// <response code="500">Nieznany wyjątek</response>
        [HttpPost]
        [Route("ValidSignedDocument")]
        [ProducesResponseType(typeof(bool), 200)] // 200 Success
        [ProducesResponseType(400)] // 400 Bad request
        [ProducesResponseType(500)] // 500 Server error
        public ActionResult<bool> Valid([FromBody]string document)
        {
            var xmlDocument = new XmlDocument();

            // The body is a JSON string holding the XML text, so any load failure, including an
            // empty string, is reported as 400 "Wrong xml" before verification starts.
            try
            {
                xmlDocument.LoadXml(document);
            }
            catch (Exception)
            {
                return BadRequest("Wrong xml");
            }

            try
            {
                // The library result is returned with 200; only exceptions lead to other status
                // codes.
                return Ok(_qualifiedSign.VerifyXml(xmlDocument));
            }
            catch (CryptographicException e)
            {
                // A CryptographicException is treated as a client error, while the final catch
                // turns every other exception into 500 with its message. The specific catch has to
                // come before the general one.
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Pobierz certyfikat autora z podpisanego dokumentu xml
        /// </summary>
        /// <returns>Certyfikat</returns>
        /// <response code="200">Dane zostaną zwrócone</response>
        /// <response code="400">Dokument nie jest podpisany przez autora</response>
        /// <response code="500">Nieznany wyjątek</response>
        // POST: api/SignAuthor
        [HttpPost]
        [Route("SignAuthor")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(Certificate), 200)]
        [ProducesResponseType(400)] // 400 Bad request
        [ProducesResponseType(500)] // 500 Server error
        public ActionResult<Certificate> GetAuthor([FromBody]string document)
        {
            var xmlDocument = new XmlDocument();

            try
            {
                xmlDocument.LoadXml(document);
            }
            catch (Exception)
            {
                return BadRequest("Wrong xml");
            }

            try
            {
                // The certificate is mapped the same way as in GetCertificates;
                // NoValidXmlException and CryptographicException both become 400 with the
                // exception's own message.
                var certificate = _qualifiedSign.GetCertificateFromXml(xmlDocument);

                return Ok(_mapper.Map<Certificate>(certificate));
            }
            catch (NoValidXmlException e)
            {
                return BadRequest(e.Message);
            }
            catch (CryptographicException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Podpisz dokument XML
        /// </summary>
        /// <returns>Xml podpisany</returns>
        /// <response code="200">Dane zostaną zwrócone</response>
        /// <response code="400">Wielkość dokument xml jest nieprawidłowa</response>
        /// <response code="430">Użytkownik przerwał podpisywanie dokumentu</response>
        /// <response code="500">Nieznany wyjątek</response>
        // POST: api/SignXml
        [HttpPost]
        [Route("SignXml")]
        [ProducesResponseType(typeof(string), 200)] // 200 Success
        [ProducesResponseType(400)] // 400 Bad request
        [ProducesResponseType(430)] // User break action
        [ProducesResponseType(500)] // 500 Server error
        public ActionResult<string> Sign(Document document)
        {
            // The checks run in a fixed order and return at the first failure, so a body missing
            // both CertificateSubject and XmlDocument reports only "CertificateSubject is empty".
            if (document == null)
                return BadRequest("Body is empty");

            if (string.IsNullOrEmpty(document.CertificateSubject))
                return BadRequest("CertificateSubject is empty");

            if (string.IsNullOrEmpty(document.XmlDocument))
                return BadRequest("XmlDocument is empty");

            var xmlDocument = new XmlDocument();

            try
            {
                xmlDocument.LoadXml(document.XmlDocument);
            }
            catch (Exception)
            {
                return BadRequest("Wrong xml");
            }

            try
            {
                // The integer SignStandard setting is cast to QualifiedSign.SignStandard with no
                // range check; a C# enum cast accepts any int, so an unlisted number reaches the
                // library unchanged, and 0 is passed when the setting is absent.
                var signedDocument = _qualifiedSign.SignXml(xmlDocument, document.CertificateSubject, (QualifiedSign.SignStandard) _config.Value.SignStandard);

                // Returning the string converts implicitly to a 200 result holding the signed
                // document serialized back to text.
                return signedDocument.OuterXml;
            }
            catch (NoCertificateException)
            {
                // A fixed message is returned here rather than the exception text.
                return BadRequest("Can't found certificate");
            }
            catch (UserBreakException)
            {
                // 430 is not a standard HTTP status; it separates a cancellation by the user from
                // real failures.
                return StatusCode(430, "User break action");
            }
            catch (Exception e)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Podpisz dokument PDF
        /// </summary>
        /// <returns>Plik PDF podpisany</returns>
        /// <response code="200">Dane zostaną zwrócone</response>
        /// <response code="400">Dane wejściowe są nieprawidłowe</response>
        /// <response code="430">Użytkownik przerwał podpisywanie dokumentu</response>
        /// <response code="500">Nieznany wyjątek</response>
        // POST: api/SignPDF
        [HttpPost]
        [Route("SignPDF")]
        [ProducesResponseType(typeof(string), 200)] // 200 Success
        [ProducesResponseType(400)] // 400 Bad request
        [ProducesResponseType(430)] // User break action
        [ProducesResponseType(500)] // 500 Server error
        public ActionResult<string> SignPdf(DocumentPdf document)
        {
            if (document == null)
                return BadRequest("Body is empty");

            if (string.IsNullOrEmpty(document.CertificateSubject))
                return BadRequest("CertificateSubject is empty");

            if (string.IsNullOrEmpty(document.PdfDocument))
                return BadRequest("Pdf object is empty");

            // Base64 decoding sits inside the try, so malformed input is caught as FormatException
            // and reported as 400.
            try
            {
                var docByte = Convert.FromBase64String(document.PdfDocument);
                // Unlike SignXml, no SignStandard setting is passed when signing a PDF.
                var signedDocument = _qualifiedSign.SignPdf(docByte, document.CertificateSubject);

                return Ok(signedDocument);
            }
            catch (FormatException)
            {
                return BadRequest("Pdf object is not base64");
            }
            catch (NoCertificateException)
            {
                return BadRequest("Can't found certificate");
            }
            catch (UserBreakException)
            {
                return StatusCode(430, "User break action");
            }
            catch (Exception e)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }
    }
}
