/*
 * Holds the constants and the manifest entry type shared by the receiving and committing code,
 * plus checks that compare a file on disk with a manifest entry.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace P2P
{
    public class P2PShared
    {
        public const int    DEFAULT_PORT = 1967;
        /// <summary>
        /// Appended to the full target name, e.g. a.txt is staged as a.txt.acquireAdvanced_p2p_tmp.
        /// </summary>
        public const string TMP_EXT      = ".acquireAdvanced_p2p_tmp";
        public const string PLAYER_FILE  = "AcquirePlayer.exe";

        public enum P2PStatusType { UpToDate, CompletedWithIssues }

        public struct P2PFileInfo
        {
            public string   fileNameFull;
            public DateTime utcModified;
            public long     size;
            public string   checksum;   // MD5, hex

            public bool IsPlayer()
            {
                // Only the file name is compared, ignoring case, so a player file in any folder
                // matches.
                return Path.GetFileName(fileNameFull).Equals(PLAYER_FILE, StringComparison.OrdinalIgnoreCase);
            }
        }

        // The file exists and its size and MD5 match the manifest's
        public static bool ValidateFile(string path, P2PFileInfo info)
        {
            // The cheap existence and size checks come first, so mismatched files are never
            // hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != info.size) { return false; }
            using (FileStream fs = File.OpenRead(path))
            {
                // Convert.ToHexString gives uppercase; ignoring case lets lowercase checksums
                // match.
                return Convert.ToHexString(MD5.HashData(fs)).Equals(info.checksum, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool IsFileNewer(string file, string other)
        {
            // Equal times give false; a missing file reads as the earliest time .NET reports.
            return File.GetLastWriteTimeUtc(file) > File.GetLastWriteTimeUtc(other);
        }
    }
}
