/*
 * These xUnit tests run Committer directly against a temp Acquire folder. Each test instance gets
 * its own random folder holding "scenario" and "logs", and Dispose removes it. Files are staged by
 * writing only their temp file. The tests then check which files become live, which entries are
 * refused, and which unlisted files are deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AcquireAdvanced.Classes;
using P2P;
using Xunit;

public class CommitterTests : IDisposable
{
    /// <summary>
    /// A fixed UTC time that staged files carry in their manifest entries; ReceiverTests sends its
    /// ticks too.
    /// </summary>
    public static readonly DateTime Modified = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

    /// <summary>
    /// The trailing separator matches the form Receive passes to Committer.
    /// </summary>
    private readonly string acquireDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
    private readonly string folder;
    private readonly Logger logger;

    public CommitterTests()
    {
        folder = Path.Combine(acquireDir, "scenario");
        Directory.CreateDirectory(folder);
        logger = NewLogger(Path.Combine(acquireDir, "logs"));
    }

    public void Dispose() { Directory.Delete(acquireDir, true); }

    public static Logger NewLogger(string logDir)
    {
        LoggerOps ops = new LoggerOps { logDir = logDir, registryPath = "Software\\Test\\", registryCurrentLogFileName = "CurrentTestLogFileDate", newFilePerDay = true };
        return new Logger(ref ops);
    }

    /// <summary>
    /// The checksum is computed as ValidateFile does, e.g. "alpha" gives size 5 and the uppercase
    /// MD5 hex of its five UTF-8 bytes.
    /// </summary>
    public static P2PShared.P2PFileInfo Info(string path, string content)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        return new P2PShared.P2PFileInfo { fileNameFull = path, utcModified = Modified, size = bytes.Length, checksum = Convert.ToHexString(MD5.HashData(bytes)) };
    }

    /// <summary>
    /// Writes only the temp file, whose own write time is now, not Modified.
    /// </summary>
    private P2PShared.P2PFileInfo Stage(string name, string content)
    {
        P2PShared.P2PFileInfo info = Info(Path.Combine(folder, name), content);
        File.WriteAllText(info.fileNameFull + P2PShared.TMP_EXT, content);
        return info;
    }

    private Committer NewCommitter(List<P2PShared.P2PFileInfo> files, bool onlyNewerPlayer = false)
    {
        // Only "scenario" is listed as a folder, with 30 retention days.
        return new Committer(acquireDir, new List<string> { folder }, files, 30, onlyNewerPlayer, logger);
    }

    [Fact]
    public void Run_MakesStagedFilesLive()
    {
        List<P2PShared.P2PFileInfo> files = new List<P2PShared.P2PFileInfo> { Stage("a.txt", "alpha"), Stage("b.acq", "beta") };

        Assert.Equal(P2PShared.P2PStatusType.UpToDate, NewCommitter(files).Run());

        foreach (P2PShared.P2PFileInfo info in files)
        {
            Assert.True(P2PShared.ValidateFile(info.fileNameFull, info));
            // The live file must carry the manifest time, although the staged temp file was
            // written at the current time.
            Assert.Equal(Modified, File.GetLastWriteTimeUtc(info.fileNameFull));
            Assert.False(File.Exists(info.fileNameFull + P2PShared.TMP_EXT));
        }
    }

    [Fact]
    public void Run_StagedFileWithWrongChecksumAndNoLiveFile_CompletedWithIssues()
    {
        P2PShared.P2PFileInfo info = Stage("a.txt", "alpha");
        // "other" and "alpha" are both 5 bytes, so the size check passes and only the MD5 differs.
        info.checksum = Info(info.fileNameFull, "other").checksum;
        Committer committer = NewCommitter(new List<P2PShared.P2PFileInfo> { info });

        Assert.Equal(P2PShared.P2PStatusType.CompletedWithIssues, committer.Run());
        Assert.NotEqual("", committer.commitNotes);
        Assert.False(File.Exists(info.fileNameFull));
    }

    [Fact]
    public void Run_RefusesManifestFileOutsideAcquireFolder()
    {
        // A sibling such as /tmp/abc/ → /tmp/abc-outside.txt shares the folder's prefix but not
        // its separator; it lies outside acquireDir, so Dispose would not remove it, hence the
        // finally.
        string outside = acquireDir.TrimEnd(Path.DirectorySeparatorChar) + "-outside.txt";
        File.WriteAllText(outside + P2PShared.TMP_EXT, "alpha");
        try
        {
            Assert.Equal(P2PShared.P2PStatusType.CompletedWithIssues, NewCommitter(new List<P2PShared.P2PFileInfo> { Info(outside, "alpha") }).Run());
            Assert.False(File.Exists(outside));
        }
        finally { File.Delete(outside + P2PShared.TMP_EXT); }
    }

    [Fact]
    public void DeleteUnwantedLiveFiles_DeletesOnlyUnlistedOldFiles()
    {
        P2PShared.P2PFileInfo listed = Info(Path.Combine(folder, "listed.txt"), "alpha");
        File.WriteAllText(listed.fileNameFull, "alpha");
        string unlisted = Path.Combine(folder, "sub", "unlisted.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(unlisted)!);
        File.WriteAllText(unlisted, "beta");

        // Passes a time 31 days ahead, beyond the 30 days given in NewCommitter; the test expects
        // the unlisted file in a subfolder to go and the listed one to stay.
        NewCommitter(new List<P2PShared.P2PFileInfo> { listed }).DeleteUnwantedLiveFiles(DateTime.UtcNow.AddDays(31));

        Assert.True(File.Exists(listed.fileNameFull));
        Assert.False(File.Exists(unlisted));
    }

    [Fact]
    public void DeleteUnwantedFiles_SkipsManifestFolderThatClimbsOutOfAcquireFolder()
    {
        string outside = acquireDir.TrimEnd(Path.DirectorySeparatorChar) + "-outside";
        string unlisted = Path.Combine(outside, "unlisted.txt");
        Directory.CreateDirectory(outside);
        File.WriteAllText(unlisted, "beta");
        File.WriteAllText(unlisted + P2PShared.TMP_EXT, "beta");
        try
        {
            // The folder climbs out with "..", resolving to the sibling folder; the test expects
            // neither its live file nor its temp file to be deleted.
            List<string> folders = new List<string> { Path.Combine(acquireDir, "..", Path.GetFileName(outside)) };
            Committer committer = new Committer(acquireDir, folders, new List<P2PShared.P2PFileInfo>(), 30, false, logger);
            committer.DeleteUnwantedLiveFiles(DateTime.UtcNow.AddDays(31));
            committer.DeleteUnwantedTempFiles(DateTime.UtcNow.AddDays(31));

            Assert.True(File.Exists(unlisted));
            Assert.True(File.Exists(unlisted + P2PShared.TMP_EXT));
        }
        finally { Directory.Delete(outside, true); }
    }

    [Fact]
    public void Run_OnlyNewerPlayer_KeepsNewerLivePlayer()
    {
        P2PShared.P2PFileInfo player = Stage(P2PShared.PLAYER_FILE, "old player");
        // The live file is written now, while the staged one is set back to Modified, so the live
        // player is the newer one; with onlyNewerPlayer on, the test expects it kept and UpToDate
        // returned.
        File.WriteAllText(player.fileNameFull, "new player");
        File.SetLastWriteTimeUtc(player.fileNameFull + P2PShared.TMP_EXT, Modified);

        Assert.Equal(P2PShared.P2PStatusType.UpToDate, NewCommitter(new List<P2PShared.P2PFileInfo> { player }, true).Run());
        Assert.Equal("new player", File.ReadAllText(player.fileNameFull));
    }
}
