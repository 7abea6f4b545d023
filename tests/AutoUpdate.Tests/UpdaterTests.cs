/*
 * Tests manifest parsing, MD5 hashing and URL joining in Updater, using throwaway temp files.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace AutoUpdate.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Writes content to a fresh temp file, runs action on its path and deletes the file in
        /// finally, so cleanup happens even when action throws.
        /// </summary>
        private static async Task<T> WithTempFile<T>(string content, Func<string, Task<T>> action)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            await File.WriteAllTextAsync(path, content);
            try
            {
                return await action(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task ParseVersionXmlReadsEntriesWithPath()
        {
            // The third element has no path and is dropped, leaving two entries; the backslashes
            // in the second path are kept as written.
            var files = await WithTempFile(
                "<files>" +
                "<file path=\"game.exe\" md5=\"0123abcd\" />" +
                "<file path=\"Auto\\AutoServer\\AutoServer.exe\" url=\"https://cdn.example/AutoServer.exe\" />" +
                "<file md5=\"ffff\" />" +
                "</files>",
                Updater.ParseVersionXmlAsync);

            Assert.Equal(2, files.Count);
            Assert.Equal("game.exe", files[0].RelativePath);
            Assert.Equal("0123abcd", files[0].Md5);
            Assert.Equal("", files[0].UrlOrLink);
            Assert.Equal(@"Auto\AutoServer\AutoServer.exe", files[1].RelativePath);
            Assert.Equal("", files[1].Md5);
            Assert.Equal("https://cdn.example/AutoServer.exe", files[1].UrlOrLink);
        }

        [Fact]
        public async Task ParseVersionXmlThrowsOnNonXml()
        {
            // Unclosed markup such as an HTML error page makes XDocument.LoadAsync throw
            // XmlException.
            await Assert.ThrowsAsync<XmlException>(() => WithTempFile("<html>404", Updater.ParseVersionXmlAsync));
        }

        [Fact]
        public async Task ComputeMd5GivesLowercaseHex()
        {
            // WriteAllTextAsync writes "abc" as UTF-8 without a byte-order mark, so the expected
            // value is the standard MD5 digest of those three bytes.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", await WithTempFile("abc", Updater.ComputeMd5Async));
        }

        [Fact]
        public void CombineUrlJoinsWithOneSlash()
        {
            Assert.Equal("http://h/update/Auto/AutoServer/AutoServer.exe", Updater.CombineUrl("http://h/update", @"\Auto\AutoServer\AutoServer.exe"));
        }
    }
}
