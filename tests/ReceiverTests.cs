/*
 * These end-to-end tests run a real P2PReceiver on loopback with debugSaveToPortFolder set, so
 * files land under <Acquire>/<port>/. Each test sends a hand-built update in the receiver's wire
 * format, optionally cut short, then checks the int status reply and the files on disk. A free
 * port is found by binding to port 0 and releasing it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AcquireAdvanced.Classes;
using P2P;
using Xunit;

public class ReceiverTests : IDisposable
{
    private readonly int port;
    private readonly string acquireDir;
    private readonly string logDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly P2PReceiver receiver;

    public ReceiverTests()
    {
        // Port 0 lets the OS pick a free port, which is read and released for the receiver to
        // bind.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The same folder Receive computes when debugSaveToPortFolder is set.
        acquireDir = Acquire.Utils.FindAcquireFolder(true) + port + Path.DirectorySeparatorChar;
        receiver = new P2PReceiver(port, CommitterTests.NewLogger(logDir)) { debugSaveToPortFolder = true, listenAddress = IPAddress.Loopback };
        receiver.Start();
    }

    public void Dispose()
    {
        // Stopped before deleting, so no receive is still writing into acquireDir.
        receiver.Stop();
        if (Directory.Exists(acquireDir)) { Directory.Delete(acquireDir, true); }
        Directory.Delete(logDir, true);
    }

    // Sends an update of (path, content, checksum) files in folder "scenario"; returns the reply, or null when cut after cutAfter bytes
    private int? Send(int cutAfter, params (string path, string content, string checksum)[] files)
    {
        MemoryStream update = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(update);
        // Mirrors Receive's read order: 30 days, onlyNewerPlayer false, one folder "scenario",
        // then the file count and entries.
        writer.Write(30);
        writer.Write(false);
        writer.Write(1);
        writer.Write("scenario");
        writer.Write(files.Length);
        foreach ((string path, string content, string checksum) in files)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            writer.Write(path);
            writer.Write(CommitterTests.Modified.Ticks);
            writer.Write((long)bytes.Length);
            writer.Write(checksum);
            writer.Write(bytes);
        }
        using (TcpClient client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, port);
            NetworkStream stream = client.GetStream();
            // Sends only the first cutAfter bytes; int.MaxValue sends the whole update.
            stream.Write(update.ToArray(), 0, Math.Min(cutAfter, (int)update.Length));
            // A cut update returns without reading; the using block closes the connection, so the
            // receiver's Read returns 0 and it throws.
            if (cutAfter < update.Length) { return null; }
            return new BinaryReader(stream).ReadInt32();
        }
    }

    private static (string, string, string) UpdateFile(string path, string content)
    {
        return (path, content, CommitterTests.Info(path, content).checksum);
    }

    [Fact]
    public void Update_IsStagedAndCommitted()
    {
        Assert.Equal((int)P2PShared.P2PStatusType.UpToDate, Send(int.MaxValue, UpdateFile("scenario/a.txt", "alpha"), UpdateFile("scenario/sub/b.acq", "beta")));

        Assert.Equal("alpha", File.ReadAllText(Path.Combine(acquireDir, "scenario", "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(acquireDir, "scenario", "sub", "b.acq")));
        Assert.Empty(Directory.GetFiles(acquireDir, "*" + P2PShared.TMP_EXT, SearchOption.AllDirectories));
    }

    [Fact]
    public void BrokenOrBadUpdate_IsNotCommitted_AndReceiverGoesOn()
    {
        // The header is 22 bytes and this entry's fields are 64 (path 15, ticks 8, size 8,
        // checksum 33), so 88 bytes carry 2 of alpha's 5 bytes.
        Assert.Null(Send(88, UpdateFile("scenario/a.txt", "alpha")));  // cut inside the content
        // "../<port>-outside.txt" resolves to <Acquire>/<port>-outside.txt, beside the port folder
        // and not inside it.
        string outside = "../" + port + "-outside.txt";
        // b.txt's checksum is that of "other", so it fails validation; the outside file is read
        // past by the receiver. Both entries lead to CompletedWithIssues.
        Assert.Equal((int)P2PShared.P2PStatusType.CompletedWithIssues, Send(int.MaxValue, ("scenario/b.txt", "beta", CommitterTests.Info("", "other").checksum), UpdateFile(outside, "gamma")));

        Assert.False(File.Exists(Path.Combine(acquireDir, "scenario", "a.txt")));
        // Checks that no temp file was written outside the port folder.
        Assert.False(File.Exists(Path.Combine(acquireDir, outside + P2PShared.TMP_EXT)));
    }
}
