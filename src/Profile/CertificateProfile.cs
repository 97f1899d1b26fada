/*
 * Maps X509Certificate2 to the API Certificate model: Issuer and Subject copy by name, and Expired
 * takes NotAfter.
 */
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
                .ForMember(dest => dest.Expired, opt => opt.MapFrom(src => src.NotAfter));
        }
    }
}
