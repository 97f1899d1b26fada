using AutoMapper;
using Sign.Api.Model;
using System.Security.Cryptography.X509Certificates;

namespace Sign.Api.Profile
{
    public class CertificateProfile : AutoMapper.Profile
    {
        public CertificateProfile()
        {
            CreateMap<X509Certificate2, Certificate>()
                .ForMember(s => s.Expired, src => src.MapFrom(r => r.NotAfter));
        }
    }
}
