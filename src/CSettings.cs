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
            string? assemblyName = Assembly.GetExecutingAssembly().Location;
            assemblyName = Path.ChangeExtension(assemblyName, ".xml");
            if (File.Exists(assemblyName))
            {
                XmlDocument xml = new XmlDocument();
                try
                {
                    xml.Load(assemblyName);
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
