/*
 * Checks a downloaded file against a SHA-1 digest published next to it on the server. The file is
 * hashed locally, and the expected digest is fetched as text from the same relative URI with
 * ".sha1" appended. A mismatch is logged and raised as an exception.
 */
using System.Security.Cryptography;
using System.IO;
using System;
using zaldeRia.Setup.Diagnostic;
using zaldeRia.Setup.Extensions;
using zaldeRia.Setup.Tools;
using zaldeRia.Setup.Web;

namespace zaldeRia.Setup.FileSystem
{
    public class HashingService : IHashingService
    {
        private readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("HashingService");

        public void VerifyHash(string filePath, string rootUri, string relativeUri)
        {
            var computedHash = ComputeFileHash(filePath);
            VerifyHashInternal(computedHash, rootUri, relativeUri);
        }

        /// <summary>
        /// The comparison ignores case but not surrounding whitespace, so the downloaded text must
        /// hold the bare hex digest. A mismatch or a null download throws, with the full URI of the
        /// checked file in the message.
        /// </summary>
        void VerifyHashInternal(string computedHash, string rootUri, string relativeUri)
        {
            var expectedHash = LoadHash(rootUri, GetHashRelativeUri(relativeUri));
            if (computedHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var errorUri = new Uri(rootUri).Combine(relativeUri);
            _logger.Info("Hash mismatch in path " + errorUri.AbsoluteUri);

            throw new Exception("Hash mismatch in path " + errorUri.AbsoluteUri + ": actual hash is \"" +
                                    computedHash + "\" when the expected is \"" + expectedHash + "\".");
        }

        public static string ComputeFileHash(string path)
        {
            using (var stream = ExecuteUntilSuccessTool.Execute(File.OpenRead, path, "ComputeFileHash"))
            {
                return ComputeStreamHash(stream);
            }
        }

        static string ComputeStreamHash(Stream stream)
        {
            using (var hashAlgorithm = SHA1.Create())
            {
                // BitConverter yields pairs like "0A-1F-..."; removing the dashes and lowering the
                // case gives a 40-character hex string such as "0a1f...".
                return BitConverter.ToString(hashAlgorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        static string LoadHash(string rootUri, string relativeUri)
        {
            return SetupWebClient.DownloadTextStatic(rootUri, relativeUri);
        }

        static string GetHashRelativeUri(string relativeUri)
        {
            return relativeUri + ".sha1";
        }
    }
}
