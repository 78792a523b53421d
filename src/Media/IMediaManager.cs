/*
 * Declares the media storage contract, its supporting types and a factory that builds the
 * file-system implementation from application settings. Callers address files either by paths
 * relative to a media root or by site code, content type and content id, which the implementation
 * turns into folder and file names. Listing methods return name and size entries, and the paged
 * forms also return the count of all matches.
 */
using System.Configuration;
using VerticalPlatform.Core.Data.Entities;

namespace VerticalPlatform.Media
{
    public interface IMediaManager
    {
        void SaveFile(byte[] fileContent, string fileName, string physicalPath);

        void SaveZipFileMedia(string physicalPath, byte[] fileContent, bool createStandardImageSizes, ContentType contentType);

        void SaveContentImage(string physicalPath, string fileNameWithoutExtension, string fileExtension, byte[] fileContent, bool createStandardSizes, ContentType contentType);

        void SaveContentTypeMediaFile(string siteCode, ContentType contentType, byte[] fileContents, string fileName);

        /// <summary>
        /// The ".*" default applies only to calls made through this interface, because
        /// MediaManager's own signature declares no default; ".*" matches the image and its sized
        /// copies in any extension.
        /// </summary>
        void DeleteContentImages(string siteCode, ContentType contentType, int contentId, string fileExtension = ".*");

        void SaveContentImage(string siteCode, ContentType contentType, int contentId, byte[] fileContents, bool createStandardSizes);

        void SaveContentImage(string siteCode, ContentType contentType, int contentId, byte[] fileContents, string fileExtension, bool createStandardSizes);

        void SaveContentImage(string siteCode, ContentType contentType, byte[] fileContents, string fileNameWithoutExtension, string fileExtension, bool createStandardSizes);

        void SaveContentImage(string siteCode, ContentType contentType, byte[] fileContents, string fileNameWithoutExtension, string fileExtension, int[] imageSizes);

        /// <summary>
        /// Defaults to ".jpg" only through the interface; the contentId+extension file must already
        /// exist, because the sized copies are made from it.
        /// </summary>
        void CreateStandardContentImageSizes(string siteCode, ContentType contentType, int contentId, string fileExtension = ".jpg");

        void CreateStandardContentImage(string siteCode, ContentType contentType, int contentId, string fileExtension, ThumbImagesSize imageSize, byte[] fileContents);

        void DeleteDirectory(string path);

        string GetDirectoryInfo(string path);

        void DeleteFile(string path);

        void CreateDirectory(string path);

        void RenameFile(string sourcePath, string destinationPath);

        MediaPathEntry[] GetDirectories(string path);

        MediaPathEntry[] GetFiles(string path);

        MediaPathInfo GetDirectories(string path, int pageSize, int pageIndex, string searchText);

        MediaPathInfo GetFiles(string path, int pageSize, int pageIndex, string searchText);

        void CopyContentImages(string siteCode, ContentType sourceContentType, int sourceContentId, ContentType destinationContentType, int destinationContentId);

        void SaveContentImage(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension, byte[] content);

        string[] GetContentImageList(string siteCode, int contentType, int contentId, string siteMediaUrl);

        bool DeleteContentImage(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension);
    }

    /// <summary>
    /// Each value is a pixel width: resized copies are made at these widths, and the number is
    /// added to the file name, e.g. Medium gives name_200.ext.
    /// </summary>
    public enum ThumbImagesSize
    {
        Small = 100,
        Medium = 200,
        Large = 400
    }

    public class MediaPathEntry
    {
        public string Name;

        /// <summary>
        /// Stays 0 for directory entries, which set only Name.
        /// </summary>
        public long Size;
    }

    public class MediaPathInfo
    {
        public MediaPathEntry[] Entries;

        /// <summary>
        /// Number of entries that match the search before paging, so it can exceed Entries.Length.
        /// </summary>
        public int TotalCount;
    }

    public static class MediaManagerFactory
    {
        /// <summary>
        /// Reads the MediaRootPath app setting on each call and returns a new manager rooted at
        /// that path.
        /// </summary>
        public static IMediaManager GetMediaManager()
        {
            return new MediaManager(ConfigurationManager.AppSettings["MediaRootPath"]);
        }
    }
}
