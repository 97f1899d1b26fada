using System.Runtime.Serialization;

namespace Sign.Api.Model
{
    /// <summary>
    /// Dokument
    /// </summary>
    [DataContract]
    public class Document: BaseDocument
    {
        /// <summary>
        /// Dokument string xml
        /// </summary>
        [DataMember]
        public string XmlDocument { get; set; }
    }
}
