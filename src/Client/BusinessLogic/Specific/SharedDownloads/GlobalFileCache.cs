using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Intuit.Spc.Esd.Client.Common.Utilities;

namespace Intuit.Spc.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    /// <summary>
    /// The files this machine keeps for its peers, in the global file cache folder
    /// </summary>
    public class GlobalFileCache
    {
        private readonly string mDirectory = ClientDirectoryUtilities.GetGlobalFileCacheDirectory();

        // Only the name counts: a path given with it stays inside the cache folder
        internal string GetPath(string fileName)
        {
            return Path.Combine(mDirectory, Path.GetFileName(fileName));
        }

        // The path of the cached file with this name and size (and SHA-256 hash, when given), else null
        public string FindFile(string fileName, long fileSize, byte[] signatureData)
        {
            FileInfo file = new FileInfo(GetPath(fileName));
            // The size is checked first, so a file of the wrong length is rejected without being
            // read and hashed.
            if (!file.Exists || file.Length != fileSize)
            {
                return null;
            }

            if (signatureData != null)
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = file.OpenRead())
                {
                    // A SHA-256 hash is 32 bytes, so signature data of any other length, an empty
                    // array included, never matches.
                    if (!sha.ComputeHash(stream).SequenceEqual(signatureData))
                    {
                        return null;
                    }
                }
            }

            return file.FullName;
        }
    }
}
