/*
 * Declares the SOAP header type that carries the Token string.
 */
using System.Web.Services.Protocols;

namespace VerticalPlatformMedia.SoapHeaders
{
    public class Authentication : SoapHeader
    {
        public string Token { get; set; }
    }
}
