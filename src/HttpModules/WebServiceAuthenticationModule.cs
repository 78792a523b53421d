/*
 * Guards SOAP calls during request authentication by checking a shared token in the request body.
 * Non-SOAP requests that carry extra path info are rejected. For SOAP requests, the XML body is
 * parsed and its first Token element is compared with the MediaSiteAuthToken setting. The stream
 * is then rewound so later handlers can read the body again.
 */
using System;
using System.Web;
using System.Xml;
using System.Web.Services.Protocols;
using System.Xml.XPath;

namespace VerticalPlatformMedia.HttpModules
{
    public class WebServiceAuthenticationModule : IHttpModule
    {
        public string ModuleName
        {
            get
            {
                return "WebServiceAuthentication";
            }
        }

        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += (sender, args) =>
            {
                var app = (HttpApplication)sender;
                var httpContext = app.Context;
                var inputStream = context.Request.InputStream;

                var request = httpContext.Request;
                bool isSoapRequest = request.ServerVariables["HTTP_SOAPACTION"] != null ||
                    (request.ContentType != null &&
                     request.ContentType.IndexOf("application/soap+xml", StringComparison.OrdinalIgnoreCase) >= 0);

                // Non-SOAP requests pass unless PathInfo is non-empty, so a request to
                // VpMediaService.asmx/UploadFile is rejected while a plain request to the .asmx is
                // not.
                if (!isSoapRequest && !string.IsNullOrEmpty(request.PathInfo))
                {
                    throw new SoapException("Unauthorized Request.", new XmlQualifiedName("Authentication"));
                }

                if (isSoapRequest)
                {
                    long startingPosition = inputStream.Position;
                    var requestDataXmlDocument = new XmlDocument();
                    // A null resolver keeps the parser from fetching external DTDs or entities
                    // referenced by the body.
                    requestDataXmlDocument.XmlResolver = null;


                    requestDataXmlDocument.Load(inputStream);
                    // Only the first element named Token anywhere in the document is checked, and
                    // a missing or empty one is unauthorized.
                    if (requestDataXmlDocument.GetElementsByTagName("Token").Count > 0 &&
                        !string.IsNullOrEmpty(requestDataXmlDocument.GetElementsByTagName("Token").Item(0).InnerText)
                        )
                    {
                        // If the setting is absent or empty, every supplied token is refused.
                        if (string.IsNullOrEmpty(Configuration.GetMediaSiteAuthToken()) ||
                            Configuration.GetMediaSiteAuthToken() != requestDataXmlDocument.GetElementsByTagName("Token").Item(0).InnerText)
                            throw new SoapException("Invalid Credentials Provided.", new XmlQualifiedName("Authentication"));
                    }
                    else
                    {
                        throw new SoapException("Unauthorized Request.", new XmlQualifiedName("Authentication"));
                    }
                    // Rewinds the stream so the SOAP handler reads the body from its start. This
                    // step is skipped whenever an exception is thrown above.
                    inputStream.Position = startingPosition;
                }
            };
        }
    }
}
