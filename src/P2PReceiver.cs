/*
 * Runs a TCP listener on a background thread and handles one peer connection at a time. Each
 * update arrives as a binary stream: retention days, a player flag, a folder list, and a file
 * manifest with each file's bytes inline. Receive writes each file's bytes to a temp file beside
 * its target inside the Acquire folder, then hands both lists to Committer. Listen writes
 * Committer's status back to the peer as an int. Start must run before Stop. Stop clears the flag
 * first and then stops the listener, so the blocked accept fails without being logged and the loop
 * ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AcquireAdvanced.Classes;

namespace P2P
{
    // Takes updates from peers over TCP, one connection at a time, stages their files and commits them
    public class P2PReceiver
    {
        private int          port;
        private Logger       logger;
        private TcpListener? listener;
        private Thread?      thread;
        /// <summary>
        /// Written by Stop on the caller's thread and read by the listener thread in its loop
        /// condition.
        /// </summary>
        private volatile bool running = false;
        /// <summary>
        /// When set, every path goes under a subfolder named by the port, e.g. port 5000 gives
        /// &lt;Acquire&gt;\5000\, with the trailing separator kept.
        /// </summary>
        public  bool         debugSaveToPortFolder = false;
        /// <summary>
        /// Read only by Start, so it must be set before Start is called.
        /// </summary>
        public  IPAddress    listenAddress = IPAddress.Any;

        public P2PReceiver(int _port, Logger _logger)
        {
            port   = _port;
            logger = _logger;
        }

        public void Start()
        {
            listener = new TcpListener(listenAddress, port);
            listener.Start();
            // Set before the thread starts so the first check in Listen passes.
            running = true;
            thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            // Stopping the listener makes a blocked AcceptTcpClient throw; running is already
            // false, so Listen does not log it.
            listener?.Stop();
            // Waits for any update being received to finish, because Receive is not interrupted.
            thread?.Join();
        }

        private void Listen()
        {
            while (running)
            {
                try
                {
                    // The next connection is accepted only after this one is received, committed
                    // and answered.
                    using (TcpClient client = listener!.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        // A UTF-8 reader reads the length-prefixed strings that BinaryWriter
                        // produces on the sending side.
                        P2PShared.P2PStatusType result = Receive(new BinaryReader(stream, Encoding.UTF8));
                        // Reached only when Receive returns; on an exception no status is sent and
                        // the using block closes the connection.
                        new BinaryWriter(stream).Write((int)result);
                    }
                }
                catch (Exception e)
                {
                    // A failed connection is logged and the loop goes on to accept the next one.
                    if (running) { logger.Log(Logger.LOG_GENERIC_ERROR, "Receive failed: " + e.Message); }
                }
            }
        }

        // Reads one update, stages its files as temp files and commits them
        private P2PShared.P2PStatusType Receive(BinaryReader reader)
        {
            // The folder ends with a separator, which the StartsWith check below needs: "C:\Acq\"
            // does not match "C:\Acq-outside\x".
            string acquireDir = Acquire.Utils.FindAcquireFolder(true);
            if (debugSaveToPortFolder) { acquireDir += port.ToString() + Path.DirectorySeparatorChar; }

            int  deleteAfterDays = reader.ReadInt32();
            bool onlyNewerPlayer = reader.ReadBoolean();
            List<string> folders = new List<string>();
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                // GetFullPath resolves "..", so a folder such as "../x" can point outside
                // acquireDir; these are passed on unchecked to Committer.
                folders.Add(Path.GetFullPath(Path.Combine(acquireDir, reader.ReadString())));
            }
            List<P2PShared.P2PFileInfo> files = new List<P2PShared.P2PFileInfo>();
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                P2PShared.P2PFileInfo fileInfo = new P2PShared.P2PFileInfo();
                fileInfo.fileNameFull = Path.GetFullPath(Path.Combine(acquireDir, reader.ReadString()));
                // The sender's tick count is taken as UTC, matching DateTime.Ticks of a UTC time.
                fileInfo.utcModified  = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                fileInfo.size         = reader.ReadInt64();
                fileInfo.checksum     = reader.ReadString();
                files.Add(fileInfo);

                // A file outside the Acquire folder is read past; the Committer reports it
                string tempFile = fileInfo.fileNameFull + P2PShared.TMP_EXT;
                bool   inside   = fileInfo.fileNameFull.StartsWith(acquireDir, StringComparison.OrdinalIgnoreCase);
                if (inside) { Directory.CreateDirectory(Path.GetDirectoryName(tempFile)!); }
                // Stream.Null discards the bytes of a refused file, so the reader still moves past
                // them to the next entry.
                using (Stream target = inside ? File.Create(tempFile) : Stream.Null)
                {
                    byte[] buffer = new byte[81920];
                    // Read may return fewer bytes than asked, so the loop counts down the
                    // remainder. Size 200000 reads 81920, 81920, then 36160. A zero or negative
                    // size reads nothing.
                    for (long left = fileInfo.size; left > 0; )
                    {
                        // Math.Min caps the request at the buffer length, which keeps the cast to
                        // int in range.
                        int read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        // The temp file already created stays on disk, partly written; the
                        // exception reaches Listen.
                        if (read == 0) { throw new EndOfStreamException("Connection ended inside " + fileInfo.fileNameFull); }
                        target.Write(buffer, 0, read);
                        left -= read;
                    }
                }
                // Done after the stream is closed, so closing cannot overwrite the manifest time.
                if (inside) { File.SetLastWriteTimeUtc(tempFile, fileInfo.utcModified); }
            }

            // Committer gets full paths, and its status becomes the reply.
            return new Committer(acquireDir, folders, files, deleteAfterDays, onlyNewerPlayer, logger).Run();
        }
    }
}
