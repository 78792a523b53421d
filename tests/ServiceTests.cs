/*
 * End-to-end tests that start the media web service as a separate process and call it over HTTP
 * with hand-built SOAP requests. A class fixture launches the service in its own process group,
 * waits for its WSDL, and kills the group afterwards. Each run writes under a fresh random site
 * folder, and responses are reduced to comma-joined text values for the assertions.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VerticalPlatformMedia.Tests
{
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// setsid puts the service in a new process group, so Dispose can stop it and its children
        /// together. The field initializer runs before the constructor's wait.
        /// </summary>
        private readonly Process _service = Process.Start("setsid", "../../../../run");

        public ServiceFixture()
        {
            // Get returns "" while nothing is listening, so polling continues; SpinUntil gives up
            // after 60 seconds without throwing.
            SpinWait.SpinUntil(() => ServiceTests.Get("?wsdl").Contains("definitions"), 60000);
        }

        public void Dispose()
        {
            // The negative id after "--" makes kill target the whole process group.
            Process.Start("kill", "-- -" + _service.Id).WaitForExit();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private const string Url = "http://127.0.0.1:8080/VpMediaService.asmx";
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// A random folder name keeps runs from seeing each other's files.
        /// </summary>
        private static readonly string Site = Guid.NewGuid().ToString("N");
        /// <summary>
        /// A blank 800x400 image; its 2:1 ratio makes the 200-wide copy 200x100.
        /// </summary>
        private static readonly byte[] Picture = (byte[])new ImageConverter().ConvertTo(new Bitmap(800, 400), typeof(byte[]));

        public static string Get(string query)
        {
            // A connection failure yields "" instead of an exception.
            return Client.GetAsync(Url + query).ContinueWith(t => t.IsFaulted ? "" : t.Result.Content.ReadAsStringAsync().Result).Result;
        }

        private static string Post(string token, string method, string body)
        {
            // The token travels in the SOAP Authentication header, and the method name wraps the
            // parameter elements.
            var content = new StringContent("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns=\"http://dorriria.com/VerticalPlatform/Media/Services/\"><s:Header><Authentication><Token>"
                + token + "</Token></Authentication></s:Header><s:Body><" + method + ">" + body + "</" + method + "></s:Body></s:Envelope>", null, "text/xml");
            content.Headers.Add("SOAPAction", "http://dorriria.com/VerticalPlatform/Media/Services/" + method);
            return Client.PostAsync(Url, content).Result.Content.ReadAsStringAsync().Result;
        }

        private static string Call(string method, params object[] arguments)
        {
            // Arguments map by position onto the service method's parameter names. Byte arrays
            // become base64 and other values use ToString, and Zip drops any extra arguments.
            return Post("local-media-token", method, string.Concat(typeof(VpMediaService).GetMethod(method).GetParameters()
                .Zip(arguments, (p, a) => "<" + p.Name + ">" + (a is byte[] b ? Convert.ToBase64String(b) : a) + "</" + p.Name + ">")));
        }

        private static string Values(string response)
        {
            // Collects the text of elements whose closing tag starts with N, s or T, such as Name,
            // string and TotalCount but not Size, e.g. a page result gives "c,4".
            return string.Join(",", Regex.Matches(response, ">([^<]+)</[NsT]").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        private static string Files(string folder)
        {
            return Values(Call("GetFiles", Site + "/" + folder));
        }

        [Fact]
        public void TokenCheckLetsOnlyTheConfiguredTokenThrough()
        {
            // A wrong token and an empty token are refused with different messages, and a plain
            // HTTP GET is refused as well.
            Assert.Contains("Invalid Credentials", Post("wrong", "GetFiles", ""));
            Assert.Contains("Unauthorized", Post("", "GetFiles", ""));
            Assert.Contains("Unauthorized", Get("/GetFiles?path=x"));
        }

        [Fact]
        public void ManagesFilesAndFolders()
        {
            var folder = Site + "/files/";
            Call("UploadFile", new byte[5], "a", folder);
            Call("RenameFile", folder + "a", folder + "b");
            Call("CreateDirectory", folder + "d");
            // The path is URL-escaped, so the assertion relies on the service unescaping it.
            Assert.Contains(">1 folders, 1 files, 5 bytes<", Call("GetDirectoryInfo", Uri.EscapeDataString(folder)));
            Call("DeleteFile", folder + "b");
            Assert.Equal("", Files("files"));
            Call("DeleteDirectory", folder);
            Assert.DoesNotContain(">files<", Call("GetDirectories", Site));
        }

        [Fact]
        public void BrowsesSortedAndFilteredPages()
        {
            var folder = Site + "/browse/";
            foreach (var name in new[] { "c", "ab", "b", "a" })
            {
                Call("UploadFile", new byte[1], name, folder);
                Call("CreateDirectory", folder + name + "d");
            }

            Assert.Equal("a,ab,b,c", Files("browse"));
            // Page 1 of size 3 over a, ab, b and c holds only c, with 4 matches in total.
            Assert.Equal("c,4", Values(Call("GetFilteredFiles", folder, 3, 1, "")));
            // The folders are cd, abd, bd and ad; the filter "A" is case-insensitive and matches
            // only abd and ad.
            Assert.Equal("abd,ad,2", Values(Call("GetFilteredFolders", folder, 3, 0, "A")));
        }

        [Fact]
        public void UploadsImagesAndArchivesWithStandardSizes()
        {
            var folder = "/tmp/vpmedia/" + Site + "/images/";
            // Saved without sizes into subfolder s, so the archive built next holds only s/a.
            Call("UploadImageFile", Picture, "a", "", folder + "s", "false", 0);
            ZipFile.CreateFromDirectory(folder, folder + "../z");
            Call("UploadImageFile", Picture, "a", "", folder, "true", 0);
            // GetFiles lists only files, so the s folder does not appear.
            Assert.Equal("a,a_100,a_200,a_400", Values(Call("GetFiles", folder)));
            Assert.Equal(new Size(200, 100), Image.FromFile(folder + "a_200").Size);
            Call("UploadZipFileAndExtractMedia", Site + "/zip", File.ReadAllBytes(folder + "../z"), "true", 0);
            // Extraction keeps the archive's s folder and adds the sized copies there.
            Assert.Equal("a,a_100,a_200,a_400", Files("zip/s"));
        }

        [Fact]
        public void ReplacesCreatesAndCopiesContentImages()
        {
            Call("UploadContentImage", Site, 1, 7, Picture, "false");
            Call("UploadContentImageWithExtension", Site, 1, 8, Picture, ".png", "false");
            Call("CreateStandardContentImageSizes", Site, 1, 7);
            Call("CreateStandardContentImageSizesWithExtension", Site, 1, 8, ".png");
            // Large is 400, so this 3-byte file replaces 8_400.png, which the Size 3 in the next
            // assertion confirms.
            Call("UploadContentImageSizeWithFileNameAndExtension", Site, 1, 8, ".png", "Large", new byte[3]);
            Assert.Matches("7_400.jpg<.*8_200.png<.*8_400.png</Name><Size>3<", Call("GetFiles", Site + "/1"));
            Call("CopyContentImages", Site, 1, 7, 2, 9);
            // Only the id 7 files are copied, renamed to id 9 in content type 2.
            Assert.Equal("9.jpg,9_100.jpg,9_200.jpg,9_400.jpg", Files("2"));
            Call("UploadContentImage", Site, 1, 7, Picture, "false");
            Call("UploadContentImageWithExtension", Site, 1, 8, Picture, ".png", "false");
            // The assertion expects re-uploading without sizes to leave none of the earlier sized
            // copies.
            Assert.Equal("7.jpg,8.png", Files("1"));
        }

        [Fact]
        public void StoresNamedContentImagesAndFiles()
        {
            Call("UploadContentImageWithFileNameAndExtension", Site, 3, Picture, "a", "", "true");
            // The sizes argument is raw XML for an int array, which gives a single 50-wide copy,
            // b_50.
            Call("UploadContentImageWithFileNameExtensionAndSizes", Site, 3, Picture, "b", "", "<int>50</int>");
            Call("UploadContentTypeMediaFile", Site, 3, new byte[1], "c");
            Assert.Equal("a,a_100,a_200,a_400,b,b_50,c", Files("3"));
        }

        [Fact]
        public void ListsAndDeletesContentFolderImages()
        {
            Call("UploadImageToContentFolder", Site, 4, 5, "a", Picture);
            Assert.Equal("m/4/5/a", Values(Call("GetContentImageList", Site, 4, 5, "m")));
            // No folder exists for content 6, so the list is empty.
            Assert.Equal("", Values(Call("GetContentImageList", Site, 4, 6, "m")));
            Assert.Contains(">true<", Call("DeleteImageFromContentFolder", Site, 4, 5, "a"));
            Assert.Contains(">false<", Call("DeleteImageFromContentFolder", Site, 4, 5, "a"));
        }
    }
}
