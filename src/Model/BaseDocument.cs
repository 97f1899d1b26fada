using System.Runtime.Serialization;

namespace Sign.Api.Model
{
    /// <summary>
    /// Dokument bazowy
    /// </summary>
    [DataContract]
    public class BaseDocument
    {
        /// <summary>
        /// CN Certyfikatu
        /// </summary>
        [DataMember]
        public string CertificateSubject { get; set; }
    }
}
