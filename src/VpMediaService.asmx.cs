/*
 * Exposes file and image storage operations as SOAP web methods. Each method converts its wire
 * arguments and forwards them to an IMediaManager obtained from a factory. Every method declares
 * the Authentication header, but none of them reads it, so the token check happens before these
 * methods run. Content types travel as ints and are cast to ContentType before most calls.
 */
using System.ComponentModel;
using System.Configuration;
using System.Web;
using System.Web.Services;
using VerticalPlatformMedia.SoapHeaders;
using VerticalPlatform.Media;
using System.Web.Services.Protocols;
using VerticalPlatform.Core.Data.Entities;

namespace VerticalPlatformMedia
{
    /// <summary>
    /// Reads shared settings for this assembly and is used by the authentication module.
    /// </summary>
    static class Configuration
    {
        /// <summary>
        /// The AppSettings indexer returns null when the key is missing, which makes the module
        /// reject every SOAP call.
        /// </summary>
        internal static string GetMediaSiteAuthToken()
        {
            return ConfigurationManager.AppSettings["MediaSiteAuthToken"];
        }
    }

    [WebService(Namespace = "http://dorriria.com/VerticalPlatform/Media/Services/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class VpMediaService : WebService
    {
        /// <summary>
        /// The field initializer runs for each service instance, so every instance asks the factory
        /// for its manager.
        /// </summary>
        private readonly IMediaManager _mediaManager = MediaManagerFactory.GetMediaManager();

        /// <summary>
        /// The public field is bound by name to each SoapHeader("Authentication") attribute below,
        /// and the serializer fills it from the incoming header.
        /// </summary>
        public Authentication Authentication;


        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadFile(byte[] fileContent, string fileName, string physicalPath)
        {
            _mediaManager.SaveFile(fileContent, fileName, physicalPath);
        }


        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadZipFileAndExtractMedia(string physicalPath, byte[] fileContent, bool createStandardImageSizes, int contentType)
        {
            // The int from the wire is cast to ContentType here, so callers send the numeric
            // value.
            _mediaManager.SaveZipFileMedia(physicalPath, fileContent, createStandardImageSizes, (ContentType)contentType);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadImageFile(byte[] fileContent, string fileNameWithoutExtension, string fileExtension, string physicalPath, bool createStandardSizes, int contentType)
        {
            _mediaManager.SaveContentImage(physicalPath, fileNameWithoutExtension, fileExtension, fileContent, createStandardSizes, (ContentType)contentType);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadContentTypeMediaFile(string siteCode, int contentType, byte[] fileContents, string fileName)
        {
            _mediaManager.SaveContentTypeMediaFile(siteCode, (ContentType)contentType, fileContents, fileName);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadContentImage(string siteCode, int contentType, int contentId, byte[] fileContents, bool createStandardSizes)
        {
            // The delete runs before the save with the same site code, type and id. Swapping them
            // would let the delete act on what was just saved.
            var mediaContentType = (ContentType)contentType;
            _mediaManager.DeleteContentImages(siteCode, mediaContentType, contentId);
            _mediaManager.SaveContentImage(siteCode, mediaContentType, contentId, fileContents, createStandardSizes);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadContentImageWithExtension(string siteCode, int contentType, int contentId, byte[] fileContents, string fileExtension, bool createStandardSizes)
        {
            var mediaContentType = (ContentType)contentType;
            // Same order as UploadContentImage, but the extension is passed to both the delete and
            // the save.
            _mediaManager.DeleteContentImages(siteCode, mediaContentType, contentId, fileExtension);
            _mediaManager.SaveContentImage(siteCode, mediaContentType, contentId, fileContents, fileExtension, createStandardSizes);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadContentImageWithFileNameAndExtension(string siteCode, int contentType, byte[] fileContents, string fileNameWithoutExtension, string fileExtension, bool createStandardSizes)
        {
            _mediaManager.SaveContentImage(siteCode, (ContentType)contentType, fileContents, fileNameWithoutExtension, fileExtension, createStandardSizes);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadContentImageWithFileNameExtensionAndSizes(string siteCode, int contentType, byte[] fileContents, string fileNameWithoutExtension, string fileExtension, int[] imageSizes)
        {
            // Takes an explicit list of sizes instead of the createStandardSizes flag used by the
            // other SaveContentImage overloads.
            _mediaManager.SaveContentImage(siteCode, (ContentType)contentType, fileContents, fileNameWithoutExtension, fileExtension, imageSizes);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void CreateStandardContentImageSizesWithExtension(string siteCode, int contentType, int contentId, string fileExtension)
        {
            // This is the overload with an extension; CreateStandardContentImageSizes below calls
            // the one without.
            _mediaManager.CreateStandardContentImageSizes(siteCode, (ContentType)contentType, contentId, fileExtension);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadContentImageSizeWithFileNameAndExtension(string siteCode, int contentType, int contentId, string fileExtension, ThumbImagesSize imageSize, byte[] fileContents)
        {
            // The web method is named for uploading, but it forwards to CreateStandardContentImage
            // with a single ThumbImagesSize taken as sent.
            _mediaManager.CreateStandardContentImage(siteCode, (ContentType)contentType, contentId, fileExtension, imageSize, fileContents);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void CreateStandardContentImageSizes(string siteCode, int contentType, int contentId)
        {
            _mediaManager.CreateStandardContentImageSizes(siteCode, (ContentType)contentType, contentId);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void DeleteDirectory(string path)
        {
            _mediaManager.DeleteDirectory(path);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public string GetDirectoryInfo(string path)
        {
            // Only this method URL-decodes its path, so "a%20b" reaches the manager as "a b". The
            // other path methods pass the text unchanged.
            return _mediaManager.GetDirectoryInfo(Server.UrlDecode(path));
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void DeleteFile(string path)
        {
            _mediaManager.DeleteFile(path);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void CreateDirectory(string path)
        {
            _mediaManager.CreateDirectory(path);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void RenameFile(string sourcePath, string destinationPath)
        {
            _mediaManager.RenameFile(sourcePath, destinationPath);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public MediaPathEntry[] GetDirectories(string path)
        {
            return _mediaManager.GetDirectories(path);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public MediaPathEntry[] GetFiles(string path)
        {
            return _mediaManager.GetFiles(path);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public MediaPathInfo GetFilteredFiles(string path, int pageSize, int pageIndex, string searchText)
        {
            // Calls the paged GetFiles overload with the page size, page index and search text,
            // and returns a MediaPathInfo instead of a bare array.
            return _mediaManager.GetFiles(path, pageSize, pageIndex, searchText);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public MediaPathInfo GetFilteredFolders(string path, int pageSize, int pageIndex, string searchText)
        {
            // Calls the paged GetDirectories overload, mirroring GetFilteredFiles for folders.
            return _mediaManager.GetDirectories(path, pageSize, pageIndex, searchText);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void CopyContentImages(string siteCode, int sourceContentType, int sourceContentId, int destinationContentType, int destinationContentId)
        {
            // Source and destination types are cast separately, so the images can be copied
            // between different content types.
            _mediaManager.CopyContentImages(siteCode, (ContentType)sourceContentType, sourceContentId, (ContentType)destinationContentType, destinationContentId);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public void UploadImageToContentFolder(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension, byte[] content)
        {
            // contentTypeId is passed as an int without a cast, which selects a different
            // SaveContentImage overload from the ContentType ones above.
            _mediaManager.SaveContentImage(siteCode, contentTypeId, contentId, fileNameWithExtension, content);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public string[] GetContentImageList(string siteCode, int contentType, int contentId, string siteMediaUrl)
        {
            // contentType stays an int here as well, and siteMediaUrl is forwarded to the manager
            // together with the site code.
            return _mediaManager.GetContentImageList(siteCode, contentType, contentId, siteMediaUrl);
        }

        [WebMethod]
        [SoapHeader("Authentication")]
        public bool DeleteImageFromContentFolder(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension)
        {
            // Returns the manager's bool result to the SOAP caller unchanged.
            return _mediaManager.DeleteContentImage(siteCode, contentTypeId, contentId, fileNameWithExtension);
        }
    }
}
