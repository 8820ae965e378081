/*
 * Reads, writes and removes key/value pairs in a caller-named XML file whose root is WConfig and
 * whose entries are Set elements with key and value attributes. Keys are lowercased before every
 * lookup, so "Theme" and "theme" share one entry. SaveConfig and RemoveConfig load the whole
 * document, find the entry through FindSet, edit it and save it again. GetConfig instead streams
 * the file with a reader. All three hold SyncRoot, so they don't overlap within the process, and
 * AppPath gives the executable's folder for other code to use as a default location.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;

namespace BelteNo.Config
{
  public class ConfigProvider
  {
    /// <summary>
    /// Lock shared by the three file operations; it is public, so callers can take it to group
    /// several calls into one step.
    /// </summary>
    public static object SyncRoot = new object();
    private static string _AppPath = null;
    public static string AppPath
    {
      get
      {
        if (_AppPath == null)
        {
          // Worked out once from the first module's full path, e.g. \Program Files\App\App.exe
          // gives \Program Files\App; a value set through the setter replaces it.
          _AppPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
        }
        return _AppPath;
      }
      set
      {
        _AppPath = value;
      }
    }
    /// <summary>
    /// Returns the first node matched by the XPath whose named attribute equals key exactly
    /// (case-sensitive), or null; each caller decides whether to lowercase the key first.
    /// </summary>
    internal static XmlNode FindSet(XmlDocument doc, string path, string attribute, string key)
    {
      foreach (XmlNode candidate in doc.DocumentElement.SelectNodes(path))
      {
        XmlAttribute attr = candidate.Attributes[attribute];
        if (attr != null && attr.Value == key)
        {
          return candidate;
        }
      }
      return null;
    }
    public static void SaveConfig(string fileName, string key, string value)
    {
      lock (SyncRoot)
      {
        XmlDocument doc = null;
        XmlNode node = null;
        doc = new XmlDocument();
        // A null resolver stops the loader from fetching external DTDs or entities referenced by
        // the file.
        doc.XmlResolver = null;
        if (File.Exists(fileName))
        {
          doc.Load(fileName);
        }
        else
        {
          doc.LoadXml("<WConfig></WConfig>");
        }
        node = FindSet(doc, "/WConfig/Set", "key", key.ToLower());
        // A missing entry becomes a new Set element at the end, with the lowercased key; an
        // existing entry keeps its position and only its value changes.
        if (node == null)
        {
          XmlElement element = doc.CreateElement("Set");
          element.Attributes.Append(doc.CreateAttribute("key"));
          element.Attributes.Append(doc.CreateAttribute("value"));
          element.Attributes["key"].Value = key.ToLower();
          node = element;
          doc.DocumentElement.AppendChild(element);
        }
        node.Attributes["value"].Value = value;
        doc.Save(fileName);
      }
    }
    public static void RemoveConfig(string fileName, string key)
    {
      lock (SyncRoot)
      {
        XmlDocument doc = null;
        XmlNode node = null;
        doc = new XmlDocument();
        doc.XmlResolver = null;
        if (File.Exists(fileName))
        {
          doc.Load(fileName);
        }
        else
        {
          // With no file there is nothing to remove, and no file is created.
          return;
        }
        node = FindSet(doc, "/WConfig/Set", "key", key.ToLower());
        if (node != null)
        {
          XmlNode nParent = node.ParentNode;
          nParent.RemoveChild(node);
          // The file is saved only when an entry was actually removed.
          doc.Save(fileName);
        }
      }
    }

    public static string GetConfig(string fileName, string key)
    {
      lock (SyncRoot)
      {
        XmlTextReader doc = null;
          try
          {
            doc = new XmlTextReader(fileName);
            doc.XmlResolver = null;
            // Every Set element in the file is checked wherever it sits, unlike the /WConfig/Set
            // path that FindSet uses.
            while (doc.Read() && !doc.EOF)
            {
              if (doc.Name == "Set" && doc.NodeType == XmlNodeType.Element)
              {
                doc.MoveToAttribute("key");
                if (doc.Value == key.ToLower())
                {
                  doc.MoveToAttribute("value");
                  return doc.Value;
                }
              }
            }
          }
          catch
          {
          }
          finally
          {
            if (doc != null)
            {
              doc.Close();
            }
          }
      }
      // Reached when the file is missing or unreadable (the exception is swallowed) or no key
      // matched, so callers can't tell an absent key from an empty value.
      return "";
    }
  }
}
