/*
 * Reads the listening port from an optional XML file next to the running assembly, and falls back
 * to the shared default port.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using Acquire;

namespace P2P
{
    public class CSettings
    {
        public int port = P2PShared.DEFAULT_PORT;

        public CSettings()
        {
            // The settings path is the assembly's own path with its extension changed to .xml. Any
            // load or parse error is caught and ignored, so port keeps its default.
            string settingsFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".xml");
            if (File.Exists(settingsFile))
            {
                XmlDocument xml = new XmlDocument();
                try
                {
                    xml.Load(settingsFile);
                    XmlElement? settings = xml["settings"];
                    if (settings != null)
                    {
                        port = XmlHelper.GetValue(settings, "port", P2PShared.DEFAULT_PORT);
                    }
                }
                catch { }
            }
        }
    }
}
