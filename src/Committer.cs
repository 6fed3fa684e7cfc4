using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
namespace P2P
{
    public class Committer
    {
        private string           acquireDir;
        private List<string>     manifestFolders;
        private List<P2PShared.P2PFileInfo> manifestFiles;
        private int              deleteAfterDays;
        private bool             onlyNewerPlayer;
        private AcquireAdvanced.Classes.Logger logger;

        private List<P2PShared.P2PFileInfo> uncopiedFiles = new List<P2PShared.P2PFileInfo>();
        public  string           commitNotes    = "";

        private P2PShared.P2PFileInfo? playerFileInfo = null;
        public  bool         rebootRequired = false;
        public  int          movedFilesCount = 0;

        // Windows API that replaces old file with new file even if old file is locked
        // (delayUntilReboot = true)
        const int MOVEFILE_REPLACE_EXISTING = 1;
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        public Committer(string _acquireDir, List<string> _manifestFolders, List<P2PShared.P2PFileInfo> _manifestFiles, int _deleteAfterDays, bool _onlyNewerPlayer, AcquireAdvanced.Classes.Logger _logger)
        {
            acquireDir      = _acquireDir;
            manifestFolders = _manifestFolders;
            manifestFiles   = _manifestFiles;
            deleteAfterDays = _deleteAfterDays;
            onlyNewerPlayer = _onlyNewerPlayer;
            logger          = _logger;
        }

        public P2PShared.P2PStatusType Run()
        {
            logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_INFO, "Commit started");

            // The result starts as UpToDate and only ever drops to CompletedWithIssues, so logs
            // are zipped only when every step succeeded.
            P2PShared.P2PStatusType commitResult = P2PShared.P2PStatusType.UpToDate;
                commitNotes    = "";
                rebootRequired = false;
                movedFilesCount = 0;
                // One start time is used for both cleanup passes, so files created during this
                // commit are never old enough to delete.
                DateTime startTime = DateTime.UtcNow;

                // Validation must run before MakeTempFilesLive, because it deletes staged files
                // that must not be made live.
                if (!ValidateManifestFiles()) { commitResult = P2PShared.P2PStatusType.CompletedWithIssues; }
                DeleteUnwantedLiveFiles(startTime);
                if (!MakeTempFilesLive())     { commitResult = P2PShared.P2PStatusType.CompletedWithIssues; }
                DeleteUnwantedTempFiles(startTime);
                logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_INFO, "Committed" + (String.IsNullOrEmpty(commitNotes) ? "" : ": " + commitNotes));
                if (commitResult == P2PShared.P2PStatusType.UpToDate)
                {
                    int numZippedLogs = logger.zipLogs();
                    if (numZippedLogs > 0)
                    {
                        logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_INFO, "Zipped " + numZippedLogs.ToString() + " old logs");
                    }
                }
            return commitResult;
        }

        // ValidateManifestFiles() makes sure we are only working with clean versions of the files listed in the manifest
        //
        // Sometimes there is a .acquireAdvanced_p2p_tmp file that has been unsuccessfully downloaded
        // or copied from a portable drive with the wrong checksum. If the live file is still good,
        // we can just delete the temp file. If the live file is not good we can swap.

        public bool ValidateManifestFiles()
        {
            bool issueEncountered = false;

            foreach (var manifestFile in manifestFiles)
            {
                // A manifest path outside the Acquire folder is skipped entirely and counts as an
                // issue.
                if (!IsInsideAcquireDir(manifestFile.fileNameFull))
                {
                    logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, "Commit: Manifest file is outside the Acquire folder: " + manifestFile.fileNameFull);
                    issueEncountered = true;
                    continue;
                }
                string tempFile = manifestFile.fileNameFull + P2PShared.TMP_EXT;
                bool liveOk    = P2PShared.ValidateFile(manifestFile.fileNameFull, manifestFile);
                bool tempOk    = P2PShared.ValidateFile(tempFile, manifestFile);

                // A bad live file with a good staged file is deliberately left alone here, so that
                // MakeTempFilesLive swaps it in.
                if (liveOk && tempOk)
                {
                    // All good
                    // Delete temp file to prevent MakeTempFilesLive() from making it live on next step
                    try { File.Delete(tempFile); } catch { logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, "Commit failed to delete unwanted file: " + tempFile); }
                }
                else if (!tempOk && liveOk)
                {
                    // Clean up obviously unwanted temp file
                    try { if (File.Exists(tempFile)) { File.Delete(tempFile); } } catch { logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, "Commit: Failed to delete unwanted file: " + tempFile); }
                }
                else if (!liveOk && !tempOk)
                {
                    logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, "Commit: Manifest file is not live and has no staged version to make live: " + manifestFile.fileNameFull);
                    // A staged file with the wrong checksum must not be made live
                    try { if (File.Exists(tempFile)) { File.Delete(tempFile); } } catch { logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, "Commit: Failed to delete unwanted file: " + tempFile); }
                    issueEncountered = true;
                }
            }

            if (issueEncountered)
            {
                AddCommitNote("Some manifest files were not live and had no staged version to make live.");
            }

            return !issueEncountered;
        }

        public void DeleteUnwantedLiveFiles(DateTime now)
        {
            TimeSpan            limitTimeout   = TimeSpan.FromDays(deleteAfterDays);
            // Matching is ordinal and case-insensitive on the whole path string, so a manifest
            // path only matches if it is written the same way EnumerateFiles builds it.
            HashSet<string>     manifestPaths  = new HashSet<string>(manifestFiles.Select(f => f.fileNameFull), StringComparer.OrdinalIgnoreCase);

            foreach (string manifestFolder in manifestFolders)
            {
                if (!IsInsideAcquireDir(manifestFolder) || !Directory.Exists(manifestFolder)) { continue; }
                foreach (string fileName in Directory.EnumerateFiles(manifestFolder, "*.*", SearchOption.AllDirectories))
                {
                    // Temp files are skipped here; DeleteUnwantedTempFiles handles them after the
                    // commit.
                    if (!fileName.EndsWith(P2PShared.TMP_EXT, StringComparison.OrdinalIgnoreCase) && !manifestPaths.Contains(fileName))
                    {
                        // For when a scenario is unpublished or a previous installation failed
                        DateTime created = File.GetCreationTimeUtc(fileName);
                        // With deleteAfterDays = 7, an unlisted file created 8 days before
                        // startTime is deleted and one created 6 days before is kept.
                        if (now - created > limitTimeout)
                        {
                            try { File.Delete(fileName); } catch { logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, "Commit failed to delete unwanted file: " + fileName); }
                        }
                    }
                }
            }
        }

        public void DeleteUnwantedTempFiles(DateTime now)
        {
            // Delete uncommitted temp files that are older than deleteAfterDays
            TimeSpan limitTimeout = TimeSpan.FromDays(deleteAfterDays);

            foreach (string manifestFolder in manifestFolders)
            {
                if (!IsInsideAcquireDir(manifestFolder) || !Directory.Exists(manifestFolder)) { continue; }
                foreach (string tempFile in Directory.EnumerateFiles(manifestFolder, "*" + P2PShared.TMP_EXT, SearchOption.AllDirectories))
                {
                    // Stripping TMP_EXT gives the live name the staged file belongs to.
                    string liveFile = tempFile.Substring(0, tempFile.Length - P2PShared.TMP_EXT.Length);
                    // Staged files of manifest entries are kept at any age, since they may still
                    // be waiting for a move on reboot.
                    if (!manifestFiles.Any(f => f.fileNameFull.Equals(liveFile, StringComparison.OrdinalIgnoreCase)))
                    {
                        DateTime ctime = File.GetCreationTimeUtc(tempFile);
                        if (now - ctime > limitTimeout) { try { File.Delete(tempFile); } catch { } }
                    }
                }
            }
        }

        public bool MakeTempFilesLive()
        {
            // next highest risk is that a file will fail to be overwritten because it is locked by another computer on the network
            // for example, a scenario was running from the network and that host is still running it
            // for this case, we have to schedule for delete on reboot
            playerFileInfo = null;
            bool allInside = true;
            foreach (P2PShared.P2PFileInfo fileInfo in manifestFiles)
            {
                if (!IsInsideAcquireDir(fileInfo.fileNameFull))
                {
                    logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, "Commit: Skipped file outside the Acquire folder: " + fileInfo.fileNameFull);
                    allInside = false;
                    continue;
                }
                // The player is held back until every other file has been moved, because replacing
                // it calls PlayerInterface.Quit.
                if (fileInfo.IsPlayer())
                {
                    playerFileInfo = fileInfo;
                    continue;
                }
                string liveFile = fileInfo.fileNameFull;
                string tempFile = liveFile + P2PShared.TMP_EXT;
                // With no staged file there is nothing to commit and the live file stays as it is.
                if (!File.Exists(tempFile)) { continue; }
                if (MakeTempFileLive(tempFile, liveFile, false, false))
                {
                    // explicit "utcModified" used here in case the client does not support updating the modified datestamp of the copied file
                    // or the client does not preserve file modified date when copying
                    // this way we have explicit control and guarantee over the last modified timestamps in the Acquire file system
                    File.SetLastWriteTimeUtc(liveFile, fileInfo.utcModified);
                    movedFilesCount++;
                } else {
                    uncopiedFiles.Add(fileInfo);
                }
            }
            // Order: retry, replace the player, retry again, call PlayerInterface.Quit and retry
            // if anything is still left, then schedule the rest for reboot.
            RetryUncopiedFiles(false);
            MakePlayerTempFileLive();
            RetryUncopiedFiles(false);
            if (uncopiedFiles.Count > 0)
            {
                Acquire.PlayerInterface.Quit(true, true);
                RetryUncopiedFiles(false);
            }
            // The reboot pass is called first so that it always runs; with allInside first, a
            // false value would skip the scheduling.
            return RetryUncopiedFiles(true) && allInside;
        }

        public bool RetryUncopiedFiles(bool onReboot)
        {
            bool allRetriesSuccessful = true;
            if (uncopiedFiles.Count > 0)
            {
                // let's retry a few times to be safe
                int retryCount = 0;
                // In-place passes make up to 60 attempts 50 ms apart (at least 3 s in total); the
                // reboot pass makes exactly one attempt.
                int maxRetries = (onReboot ? 1 : 60);
                do
                {
                    Thread.Sleep(50);
                    // Walking backwards keeps the indices valid after RemoveAt.
                    for (int i=uncopiedFiles.Count - 1; i >= 0; i--)
                    {
                        P2PShared.P2PFileInfo fileInfo = uncopiedFiles[i];
                        string liveFile = fileInfo.fileNameFull;
                        string tempFile = liveFile + P2PShared.TMP_EXT;
                        // An entry whose staged file has gone is never removed, so it keeps the
                        // loop running to maxRetries and later counts as not scheduled.
                        if (File.Exists(tempFile))
                        {
                            string ext = Path.GetExtension(liveFile).ToUpperInvariant();
                            // Only these executable types get a .old backup, and never when
                            // scheduling for reboot.
                            bool toOldFirst = !onReboot && ((ext == ".ACQ") || (ext == ".DLL") || (ext == ".EXE") || (ext == ".OCX") || (ext == ".AX"));
                            if (MakeTempFileLive(tempFile, liveFile, toOldFirst, onReboot))
                            {
                                // A scheduled move has not happened yet, so the timestamp cannot
                                // be set. Files moved at reboot keep the staged file's modified
                                // time.
                                if (!onReboot && File.Exists(liveFile))
                                {
                                    File.SetLastWriteTimeUtc(liveFile, fileInfo.utcModified);
                                }
                                uncopiedFiles.RemoveAt(i);
                                movedFilesCount++;
                            } else if (onReboot) {
                                allRetriesSuccessful = false;
                            }
                        }
                    }
                } while ((++retryCount < maxRetries) && (uncopiedFiles.Count > 0));
                // Reached only when files were pending. rebootRequired is set even if every file
                // was scheduled.
                if (onReboot)
                {
                    rebootRequired = true;
                    AddCommitNote("Reboot required.");
                    if (uncopiedFiles.Count > 0)
                    {
                        AddCommitNote("Some files failed to be scheduled for copy on reboot.");
                        allRetriesSuccessful = false;
                    }
                }
                    
            }
            return allRetriesSuccessful;
        }

        public bool MakeTempFileLive(string tempFile, string liveFile, bool toOldFirst, bool onReboot)
        {
            // Both paths are checked, so neither the source nor the destination of a move can
            // leave the Acquire folder.
            if (!IsInsideAcquireDir(liveFile) || !IsInsideAcquireDir(tempFile))
            {
                logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, "Refused to move file outside the Acquire folder: " + liveFile);
                return false;
            }
            try
            {
                // Should we move the file we are replacing to .old?
                // 
                // Yes for:
                // - .acq
                // - .dll
                // - .exe
                // - .ocx
                // - Should be other types of system files like AX plugins
                // - Moving replaced files to a .old file makes the system more robust if downgrading/rolling back.
                //   For instance if a file fails to move we can restore the .old file.
                // - Ideally the .old files should be cleared on success, but sometimes we need to keep them and keep the filesystem messier in order to revert if there is a problem deploying an update.

                if (toOldFirst && !onReboot && File.Exists(liveFile))
                {
                    // Overwriting an existing .old keeps only the most recently replaced version.
                    File.Move(liveFile, liveFile + ".old", true);
                }
                if (onReboot)
                {
                    // With DELAY_UNTIL_REBOOT the call only records the move and returns; the
                    // replacement happens at the next boot.
                    bool success = MoveFileEx(tempFile, liveFile, MOVEFILE_REPLACE_EXISTING | MOVEFILE_DELAY_UNTIL_REBOOT);
                    logger.Log(success ? AcquireAdvanced.Classes.Logger.LOG_GENERIC_INFO : AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR,
                               (success ? "Will commit on reboot: " : "Failed to mark file for move on reboot: ") + liveFile);
                    return success;
                } else {
                    // A locked destination makes this throw. The catch returns false so the file
                    // is retried.
                    File.Move(tempFile, liveFile, true);
                    logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_INFO, "Committed: " + liveFile);
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Log(AcquireAdvanced.Classes.Logger.LOG_GENERIC_ERROR, (onReboot ? "Failed to mark file for move on reboot: " : "Failed to move file (will try again): ") + tempFile + ". " + e.Message);
                return false;
            }
        }

        public void MakePlayerTempFileLive()
        {
            if (playerFileInfo.HasValue)
            {
                P2PShared.P2PFileInfo fileInfo  = playerFileInfo.GetValueOrDefault();
                string      liveFile  = fileInfo.fileNameFull;
                string      tempFile  = liveFile + P2PShared.TMP_EXT;
                if (File.Exists(tempFile))
                {
                    // With onlyNewerPlayer set, a staged player that is not newer stays unmoved
                    // and is not added for retry.
                    bool replace = true;
                    if (onlyNewerPlayer && File.Exists(liveFile))
                    {
                        replace = P2PShared.IsFileNewer(tempFile, liveFile);
                    }
                    if (replace)
                    {
                        if (MakeTempFileLive(tempFile, liveFile, true, false))
                        {
                            File.SetLastWriteTimeUtc(liveFile, fileInfo.utcModified);
                            movedFilesCount++;
                            // Quit is called whether or not the move succeeded. A failed player
                            // goes to the retry list.
                            Acquire.PlayerInterface.Quit(false, true);
                        } else {
                            Acquire.PlayerInterface.Quit(false, true);
                            uncopiedFiles.Add(fileInfo);
                        }
                    }
                }
            }
        }

        private bool IsInsideAcquireDir(string path)
        {
            try
            {
                // An empty acquireDir falls back to the current directory.
                string basePath = Path.GetFullPath(String.IsNullOrEmpty(acquireDir) ? "." : acquireDir);
                // The trailing separator stops "C:\Acq" from matching "C:\Acquire2\x".
                if (!Path.EndsInDirectorySeparator(basePath)) { basePath += Path.DirectorySeparatorChar; }
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any path that GetFullPath rejects is treated as outside the folder.
                return false;
            }
        }

        private void AddCommitNote(string note)
        {
            // Notes are joined with single spaces, with no leading space on the first note.
            commitNotes = commitNotes + (String.IsNullOrEmpty(commitNotes) ? "" : " ") + note;
        }

    }
}
