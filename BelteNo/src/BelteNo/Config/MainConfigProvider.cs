/*
 * Keeps application settings in settings.xml beside the executable, as Set elements with
 * case-sensitive Name and Value attributes under a Settings root. Without a session, each
 * GetConfig and SetConfig call loads the file, and SetConfig saves it at once. Begin opens one
 * shared document that both methods then use. End saves it only if Begin was called with true, and
 * then closes the session. Changes made inside a read-only session are discarded, calling Begin
 * again drops any unsaved open document, and no lock is taken here.
 */
using System.Xml;
using System.IO;

namespace BelteNo.Config
{
  public class MainConfigProvider
  {
    /// <summary>
    /// The session document; null when no session is active.
    /// </summary>
    private static XmlDocument OpenDoc;
    private static bool updating = false;
    public static void Begin(bool update)
    {
      OpenDoc = new XmlDocument();
      OpenDoc.XmlResolver = null;
      if (File.Exists(ConfigProvider.AppPath + "\\settings.xml"))
      {
        OpenDoc.Load(ConfigProvider.AppPath + "\\settings.xml");
      }
      else
      {
        OpenDoc.LoadXml("<Settings></Settings>");
      }
      updating = update;
    }
    public static void End()
    {
      if (OpenDoc != null && updating)
      {
        OpenDoc.Save(ConfigProvider.AppPath + "\\settings.xml");
      }
      OpenDoc = null;
      updating = false;
    }
    public static void SetConfig(string key, string value)
    {
      {
        XmlDocument doc = null;
        if (OpenDoc == null)
        {
          doc = new XmlDocument();
          doc.XmlResolver = null;
          if (File.Exists(ConfigProvider.AppPath + "\\settings.xml"))
          {
            doc.Load(ConfigProvider.AppPath + "\\settings.xml");
          }
          else
          {
            doc.LoadXml("<Settings></Settings>");
          }
        }
        else
        {
          doc = OpenDoc;
        }
        // The key is matched as given, not lowercased as in ConfigProvider.
        XmlNode node = ConfigProvider.FindSet(doc, "/Settings/Set", "Name", key);
        if (node == null)
        {
          XmlElement element = doc.CreateElement("Set");
          element.Attributes.Append(doc.CreateAttribute("Name"));
          element.Attributes.Append(doc.CreateAttribute("Value"));
          element.Attributes["Name"].Value = key;
          node = element;
          doc.DocumentElement.AppendChild(element);
        }
        node.Attributes["Value"].Value = value;
        // Inside a session, saving waits for End.
        if (OpenDoc == null)
        {
          doc.Save(ConfigProvider.AppPath + "\\settings.xml");
        }
      }
    }
    public static string GetConfig(string key)
    {
      {
        XmlDocument doc = null;
        if (OpenDoc == null)
        {
          doc = new XmlDocument();
          doc.XmlResolver = null;
          if (File.Exists(ConfigProvider.AppPath + "\\settings.xml"))
          {
            doc.Load(ConfigProvider.AppPath + "\\settings.xml");
          }
          else
          {
            doc.LoadXml("<Settings></Settings>");
          }
        }
        else
        {
          doc = OpenDoc;
        }
        XmlNode node = ConfigProvider.FindSet(doc, "/Settings/Set", "Name", key);
        string ret = null;
        if (node == null)
        {
          // A missing name reads as an empty string.
          ret = "";
        }
        else
        {
          ret = node.Attributes["Value"].Value;
        }
        return ret;
      }
    }
  }
}
