/*
 * These tests check that CSettings takes its port from an XML file beside the test assembly and
 * falls back to DEFAULT_PORT on a non-number. They also check that Logger writes to today's file
 * and zips the files of other days.
 */
using System;
using System.IO;
using System.Reflection;
using AcquireAdvanced.Classes;
using P2P;
using Xunit;

public class SettingsAndLoggerTests
{
    [Fact]
    public void CSettings_ReadsPortBesideAssembly_ElseDefault()
    {
        // The settings file is the assembly's path with an .xml extension.
        string settingsFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".xml");
        try
        {
            File.WriteAllText(settingsFile, "<settings><port>2001</port></settings>");
            Assert.Equal(2001, new CSettings().port);
            File.WriteAllText(settingsFile, "<settings><port>abc</port></settings>");
            // "abc" does not parse, so the default port is expected.
            Assert.Equal(P2PShared.DEFAULT_PORT, new CSettings().port);
        }
        finally { File.Delete(settingsFile); }
    }

    [Fact]
    public void Logger_WritesTodaysFile_AndZipsEarlierDays()
    {
        string logDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            Logger logger = CommitterTests.NewLogger(logDir);
            logger.Log(Logger.LOG_GENERIC_ERROR, "disk full");
            string today = Path.Combine(logDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("disk full", File.ReadAllText(today));

            // An earlier day's file is zipped and deleted, while today's current file is skipped,
            // so the count is 1.
            File.WriteAllText(Path.Combine(logDir, "2020-01-01.log"), "old");
            Assert.Equal(1, logger.zipLogs());
            Assert.True(File.Exists(Path.Combine(logDir, "2020-01-01.zip")));
            Assert.False(File.Exists(Path.Combine(logDir, "2020-01-01.log")));
            Assert.True(File.Exists(today));
        }
        finally { Directory.Delete(logDir, true); }
    }
}
