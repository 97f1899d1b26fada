namespace Sign.Api.Config
{
    public class Configuration
    {
        public int SignStandard { get; set; }

        public bool OnlyProtectedCertificate { get; set; }
    }
}
