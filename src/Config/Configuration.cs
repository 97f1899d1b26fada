/*
 * Settings bound from the Configuration section: signing standard, certificate filtering and CORS
 * origins.
 */
namespace Sign.Api.Config
{
    public class Configuration
    {
        public int SignStandard { get; set; }

        public bool OnlyProtectedCertificate { get; set; }

        public string[] AllowedOrigins { get; set; } = new string[0];
    }
}
