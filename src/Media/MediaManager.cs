/*
 * Stores media as plain files under a root folder, and every caller path is joined to that root
 * first. Content images sit in siteCode/contentType folders and are named by content id. Their
 * resized copies add an underscore and the width before the extension, while the int-based
 * overloads use a siteCode/contentType/contentId folder instead. All writes go through WriteFile,
 * which creates the folders, overwrites the file, then makes any requested resized copies from the
 * saved file. Listings are sorted by name and can be filtered and paged in memory.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using VerticalPlatform.Core.Data.Entities;

namespace VerticalPlatform.Media
{
    public class MediaManager : IMediaManager
    {
        private readonly string _rootPath;

        public MediaManager(string rootPath)
        {
            _rootPath = rootPath;
        }

        public void SaveFile(byte[] fileContent, string fileName, string physicalPath)
        {
            WriteFile(GetPath(physicalPath), fileName, fileContent);
        }

        public void SaveZipFileMedia(string physicalPath, byte[] fileContent, bool createStandardImageSizes, ContentType contentType)
        {
            // Entries with an empty Name are directory entries and are skipped. FullName keeps the
            // archive's subfolders, e.g. entry s/a becomes physicalPath/s/a, plus s/a_100, s/a_200
            // and s/a_400 when sizes are requested.
            foreach (var entry in new ZipArchive(new MemoryStream(fileContent)).Entries.Where(e => e.Name.Length > 0))
            {
                WriteFile(GetPath(physicalPath), entry.FullName, new BinaryReader(entry.Open()).ReadBytes((int)entry.Length), GetStandardSizes(createStandardImageSizes));
            }
        }

        public void SaveContentImage(string physicalPath, string fileNameWithoutExtension, string fileExtension, byte[] fileContent, bool createStandardSizes, ContentType contentType)
        {
            WriteFile(GetPath(physicalPath), fileNameWithoutExtension + fileExtension, fileContent, GetStandardSizes(createStandardSizes));
        }

        public void SaveContentTypeMediaFile(string siteCode, ContentType contentType, byte[] fileContents, string fileName)
        {
            WriteFile(GetPath(siteCode + "/" + (int)contentType), fileName, fileContents);
        }

        public void DeleteContentImages(string siteCode, ContentType contentType, int contentId, string fileExtension)
        {
            // Deletes the image and all its sized copies, e.g. id 7 with ".*" removes 7.jpg and
            // 7_100.jpg.
            foreach (var file in GetContentImageFiles(siteCode, contentType, contentId, fileExtension))
            {
                file.Delete();
            }
        }

        /// <summary>
        /// The overloads chain: first the default extension .jpg, then the content id as file name,
        /// then standard sizes as a width array, ending in WriteFile.
        /// </summary>
        public void SaveContentImage(string siteCode, ContentType contentType, int contentId, byte[] fileContents, bool createStandardSizes)
        {
            SaveContentImage(siteCode, contentType, contentId, fileContents, ".jpg", createStandardSizes);
        }

        public void SaveContentImage(string siteCode, ContentType contentType, int contentId, byte[] fileContents, string fileExtension, bool createStandardSizes)
        {
            SaveContentImage(siteCode, contentType, fileContents, contentId.ToString(), fileExtension, createStandardSizes);
        }

        public void SaveContentImage(string siteCode, ContentType contentType, byte[] fileContents, string fileNameWithoutExtension, string fileExtension, bool createStandardSizes)
        {
            SaveContentImage(siteCode, contentType, fileContents, fileNameWithoutExtension, fileExtension, GetStandardSizes(createStandardSizes));
        }

        public void SaveContentImage(string siteCode, ContentType contentType, byte[] fileContents, string fileNameWithoutExtension, string fileExtension, int[] imageSizes)
        {
            WriteFile(GetPath(siteCode + "/" + (int)contentType), fileNameWithoutExtension + fileExtension, fileContents, imageSizes);
        }

        public void CreateStandardContentImageSizes(string siteCode, ContentType contentType, int contentId, string fileExtension)
        {
            // Only adds resized copies of an existing contentId+extension file; the original is
            // not rewritten.
            CreateImageSizes(GetPath(siteCode + "/" + (int)contentType + "/" + contentId + fileExtension), GetStandardSizes(true));
        }

        public void CreateStandardContentImage(string siteCode, ContentType contentType, int contentId, string fileExtension, ThumbImagesSize imageSize, byte[] fileContents)
        {
            // Stores the given bytes as one sized variant without resizing, e.g. id 8, Large and
            // ".png" give 8_400.png.
            WriteFile(GetPath(siteCode + "/" + (int)contentType), contentId + "_" + (int)imageSize + fileExtension, fileContents);
        }

        public void DeleteDirectory(string path)
        {
            Directory.Delete(GetPath(path), true);
        }

        public string GetDirectoryInfo(string path)
        {
            var directory = new DirectoryInfo(GetPath(path));
            var files = directory.GetFiles();
            // Counts only the immediate files and folders and sums the sizes of the top-level
            // files, e.g. "1 folders, 1 files, 5 bytes".
            return directory.GetDirectories().Length + " folders, " + files.Length + " files, " + files.Sum(f => f.Length) + " bytes";
        }

        public void DeleteFile(string path)
        {
            File.Delete(GetPath(path));
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(GetPath(path));
        }

        public void RenameFile(string sourcePath, string destinationPath)
        {
            File.Move(GetPath(sourcePath), GetPath(destinationPath));
        }

        public MediaPathEntry[] GetDirectories(string path)
        {
            // Directory entries leave Size at 0; both listings sort names with the default string
            // comparer.
            return new DirectoryInfo(GetPath(path)).GetDirectories()
                .Select(d => new MediaPathEntry { Name = d.Name })
                .OrderBy(e => e.Name).ToArray();
        }

        public MediaPathEntry[] GetFiles(string path)
        {
            return new DirectoryInfo(GetPath(path)).GetFiles()
                .Select(f => new MediaPathEntry { Name = f.Name, Size = f.Length })
                .OrderBy(e => e.Name).ToArray();
        }

        public MediaPathInfo GetDirectories(string path, int pageSize, int pageIndex, string searchText)
        {
            return GetPage(GetDirectories(path), pageSize, pageIndex, searchText);
        }

        public MediaPathInfo GetFiles(string path, int pageSize, int pageIndex, string searchText)
        {
            return GetPage(GetFiles(path), pageSize, pageIndex, searchText);
        }

        public void CopyContentImages(string siteCode, ContentType sourceContentType, int sourceContentId, ContentType destinationContentType, int destinationContentId)
        {
            foreach (var file in GetContentImageFiles(siteCode, sourceContentType, sourceContentId, ".*"))
            {
                // Replaces the leading source id with the destination id, e.g. with source 7 and
                // destination 9, "7_100.jpg" becomes "9" + "_100.jpg". Existing destination files
                // are overwritten, and the source files stay.
                var fileName = destinationContentId + file.Name.Substring(sourceContentId.ToString().Length);
                WriteFile(GetPath(siteCode + "/" + (int)destinationContentType), fileName, File.ReadAllBytes(file.FullName));
            }
        }

        public void SaveContentImage(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension, byte[] content)
        {
            // Uses the per-content folder siteCode/contentTypeId/contentId, which is separate from
            // the flat contentId-named files above.
            WriteFile(GetPath(siteCode + "/" + contentTypeId + "/" + contentId), fileNameWithExtension, content);
        }

        public string[] GetContentImageList(string siteCode, int contentType, int contentId, string siteMediaUrl)
        {
            var folderPath = GetPath(siteCode + "/" + contentType + "/" + contentId);
            // A missing folder gives an empty list instead of an exception.
            var files = Directory.Exists(folderPath) ? Directory.GetFiles(folderPath) : new string[0];
            // URLs are built from siteMediaUrl without the site code and sorted by file name, e.g.
            // "m", type 4, id 5 and file a give "m/4/5/a".
            return files.Select(Path.GetFileName).OrderBy(n => n).Select(n => siteMediaUrl + "/" + contentType + "/" + contentId + "/" + n).ToArray();
        }

        public bool DeleteContentImage(string siteCode, int contentTypeId, int contentId, string fileNameWithExtension)
        {
            var filePath = GetPath(siteCode + "/" + contentTypeId + "/" + contentId + "/" + fileNameWithExtension);
            // Returns false instead of throwing, so a repeated delete of the same file reports
            // false.
            if (!File.Exists(filePath))
            {
                return false;
            }

            File.Delete(filePath);
            return true;
        }

        private string GetPath(string path)
        {
            // When path is rooted, Path.Combine drops _rootPath and returns path unchanged;
            // otherwise, e.g. root /media and "s1/3" give /media/s1/3.
            return Path.Combine(_rootPath, path);
        }

        private FileInfo[] GetContentImageFiles(string siteCode, ContentType contentType, int contentId, string fileExtension)
        {
            // CreateDirectory returns the folder whether or not it already existed, so a missing
            // folder yields no files instead of an exception.
            var folder = Directory.CreateDirectory(GetPath(siteCode + "/" + (int)contentType));
            // The two patterns match the main image, e.g. 7.jpg, and its sized copies, e.g.
            // 7_400.jpg, but not other ids such as 70.jpg.
            return folder.GetFiles(contentId + fileExtension).Concat(folder.GetFiles(contentId + "_*" + fileExtension)).ToArray();
        }

        private static void WriteFile(string folderPath, string fileName, byte[] content, params int[] widths)
        {
            var filePath = Path.Combine(folderPath, fileName);
            // Takes the folder from the combined path, so a fileName that contains subfolders, as
            // zip entries do, gets those subfolders created.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllBytes(filePath, content);
            // When no widths are passed, params gives an empty array and no copies are made.
            CreateImageSizes(filePath, widths);
        }

        private static int[] GetStandardSizes(bool createStandardSizes)
        {
            // Casting the enum values to int[] gives the widths in ascending order: 100, 200, 400.
            return createStandardSizes ? (int[])Enum.GetValues(typeof(ThumbImagesSize)) : new int[0];
        }

        private static void CreateImageSizes(string filePath, int[] widths)
        {
            foreach (var width in widths)
            {
                // The source is opened again for each width and disposed before the next one.
                using (var image = Image.FromFile(filePath))
                using (var sizedImage = new Bitmap(image, width, image.Height * width / image.Width))
                {
                    // The width goes before the extension and the copy keeps the original's
                    // format, e.g. .../7.jpg becomes .../7_100.jpg, and a file with no extension,
                    // a, becomes a_100.
                    sizedImage.Save(filePath.Insert(filePath.Length - Path.GetExtension(filePath).Length, "_" + width), image.RawFormat);
                }
            }
        }

        private static MediaPathInfo GetPage(MediaPathEntry[] entries, int pageSize, int pageIndex, string searchText)
        {
            // Matches substrings case-insensitively; an empty searchText matches every entry, and
            // a null one throws.
            var matches = entries.Where(e => e.Name.ToLower().Contains(searchText.ToLower())).ToArray();
            // pageIndex starts at zero, e.g. four names with pageSize 3 and pageIndex 1 return
            // only the fourth, with TotalCount 4.
            return new MediaPathInfo { Entries = matches.Skip(pageIndex * pageSize).Take(pageSize).ToArray(), TotalCount = matches.Length };
        }
    }
}
