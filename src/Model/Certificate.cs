using System;
using System.Runtime.Serialization;

namespace Sign.Api.Model
{
    /// <summary>
    /// Certyfikat
    /// </summary>
    [DataContract]
    public class Certificate
    {
        /// <summary>
        /// Wystawca certyfikatu
        /// </summary>
        [DataMember]
        public string Issuer { get; set; }

        /// <summary>
        /// Właściciel certyfikatu
        /// </summary>
        [DataMember]
        public string Subject { get; set; }

        /// <summary>
        /// Data ważności certyfikatu
        /// </summary>
        [DataMember]
        public DateTime Expired { get; set; }
    }
}
