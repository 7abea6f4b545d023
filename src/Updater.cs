/*
 * Helpers for the update step: ParseVersionXmlAsync reads a manifest into RemoteFile entries,
 * ComputeMd5Async hashes a local file to lowercase hex, and CombineUrl joins a base URL with an
 * entry's relative path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdate
{
    public class RemoteFile
    {
        public string RelativePath { get; set; } = "";
        public string Md5 { get; set; } = "";
        public string UrlOrLink { get; set; } = "";
    }

    public static class Updater
    {
        public static string CombineUrl(string baseUrl, string relative)
        {
            var b = (baseUrl ?? "").TrimEnd('/');
            var r = (relative ?? "").Replace('\\', '/').TrimStart('/');
            return b + "/" + r;
        }

        public static async Task<string> ComputeMd5Async(string path)
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            var hash = await MD5.HashDataAsync(stream);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        public static async Task<List<RemoteFile>> ParseVersionXmlAsync(string path)
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            var doc = await XDocument.LoadAsync(stream, LoadOptions.None, default);
            var list = new List<RemoteFile>();
            // Descendants matches file elements at any depth; entries with a missing or blank path
            // are skipped, and a missing md5 or url becomes an empty string.
            foreach (var file in doc.Descendants("file"))
            {
                var relativePath = (string?)file.Attribute("path");
                if (string.IsNullOrWhiteSpace(relativePath)) continue;
                list.Add(new RemoteFile
                {
                    RelativePath = relativePath,
                    Md5 = (string?)file.Attribute("md5") ?? "",
                    UrlOrLink = (string?)file.Attribute("url") ?? ""
                });
            }
            return list;
        }
    }
}
