// Stand-in for the maker's AcquireAdvanced logging library, which this program references and does not hold:
// only the members that the program calls.
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;

namespace AcquireAdvanced.Classes
{
    public struct LoggerOps
    {
        public string logDir;
        public string registryPath;
        public string registryCurrentLogFileName;
        public bool   newFilePerDay;
        public bool   logPID;
    }

    public class Logger
    {
        public const int LOG_GENERIC_INFO  = 0;
        public const int LOG_GENERIC_ERROR = 1;

        private LoggerOps ops;
        private DateTime  fileDate;
        private object    sync = new object();

        public Logger(ref LoggerOps _ops)
        {
            ops = _ops;
            Directory.CreateDirectory(ops.logDir);
            SetFileDate(DateTime.Now.Date);
        }

        private string CurrentFile { get { return Path.Combine(ops.logDir, fileDate.ToString("yyyy-MM-dd") + ".log"); } }

        private void SetFileDate(DateTime date)
        {
            fileDate = date;
            if (OperatingSystem.IsWindows())
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ops.registryPath))
                {
                    key.SetValue(ops.registryCurrentLogFileName, fileDate.ToString("yyyy-MM-dd"));
                }
            }
        }

        public void Log(int level, string message)
        {
            lock (sync)
            {
                DateTime now = DateTime.Now;
                if (ops.newFilePerDay && now.Date != fileDate) { SetFileDate(now.Date); }
                string pid = ops.logPID ? " [" + Environment.ProcessId + "]" : "";
                File.AppendAllText(CurrentFile, now.ToString("yyyy-MM-dd HH:mm:ss.fff") + pid + (level == LOG_GENERIC_ERROR ? " ERROR " : " INFO ") + message + Environment.NewLine);
            }
        }

        // Zips each log file other than the current one into a .zip of its own name, and deletes it
        public int zipLogs()
        {
            int count = 0;
            lock (sync)
            {
                foreach (string file in Directory.GetFiles(ops.logDir, "*.log"))
                {
                    if (file == CurrentFile) { continue; }
                    using (ZipArchive zip = ZipFile.Open(Path.ChangeExtension(file, ".zip"), ZipArchiveMode.Create))
                    {
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                    File.Delete(file);
                    count++;
                }
            }
            return count;
        }
    }
}
