// Stand-in for the maker's Acquire library, which this program references and does not hold:
// only the members that the program calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Acquire
{
    public static class XmlHelper
    {
        // The named child element's value as an int; the default when it is missing or not a number
        public static int GetValue(XmlElement parent, string name, int defaultValue)
        {
            return int.TryParse(parent[name]?.InnerText, out int value) ? value : defaultValue;
        }
    }

    public static class Utils
    {
        // The Acquire folder: the folder the program runs from
        public static string FindAcquireFolder(bool withSeparator)
        {
            string folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            return withSeparator ? folder + Path.DirectorySeparatorChar : folder;
        }
    }

    // Plain stand-in for the Acquire player, which is another program: closes its running processes, if any
    public static class PlayerInterface
    {
        public static void Quit(bool force, bool wait)
        {
            foreach (Process player in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(P2P.P2PShared.PLAYER_FILE)))
            {
                if (force) { player.Kill(); } else { player.CloseMainWindow(); }
                if (wait) { player.WaitForExit(); }
            }
        }
    }
}
