using System.Runtime.Serialization;

namespace Sign.Api.Model
{
    /// <summary>
    /// Dokument
    /// </summary>
    [DataContract]
    public class DocumentPdf: BaseDocument
    {
        /// <summary>
        /// Dokument PDF base64
        /// </summary>
        [DataMember]
        public string PdfDocument { get; set; }
    }
}
