/*
 * Installs and removes widgets and command providers described by XML manifests. It keeps the
 * registry files widgets.xml, cmd_providers.xml and configurators\simple_config.xml, plus a
 * per-widget manifest copy under installed, in step with files moved into the icons, widgets,
 * providers, configurators and custom folders under ConfigProvider.AppPath. InstallWidget streams
 * the manifest, checks every file path with IsContained, decides which required providers need
 * InstallProvider, commits resource moves and then rewrites the widget's widgets.xml entry. It
 * takes provider and widget dictionaries shaped like those GetProviders and GetWidgets build.
 * UninstallWidget reverses an install using the saved manifest. Most failures return false with a
 * message left in the shared static LastError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;
using BelteNo.Config;
using BelteNo.Plugins.Interfaces;
using System.IO;
using BelteNo.Plugins;
using System.Windows.Forms;

namespace BelteNo
{
  public class WidgetInstaller
  {
    /// <summary>
    /// A pending directory creation or file move taken from a manifest Directory or Resource
    /// element. Nothing touches the disk until Commit runs, so every check in the parse phase
    /// finishes before any resource moves.
    /// </summary>
    private class ResourceCopy
    {
      /// <summary>
      /// Full source path inside the deployment folder. It is null for Directory entries, and then
      /// Commit only creates Path.
      /// </summary>
      public string FileName;
      /// <summary>
      /// The Name attribute exactly as written in the manifest, so any relative subfolder part is
      /// kept under Path.
      /// </summary>
      public string DestFileName;
      /// <summary>
      /// AppPath\custom\ plus the Destination or Name value, with at most one leading backslash
      /// removed.
      /// </summary>
      public string Path;
      /// <summary>
      /// Creates Path, then moves the source file in. If the target exists, the user is asked
      /// whether to overwrite it; answering No leaves both files where they are. Returns true on
      /// every path that completes, and exceptions from the file calls propagate to the caller.
      /// </summary>
      public bool Commit()
      {
        if (!Directory.Exists(Path))
          Directory.CreateDirectory(Path);
        if (FileName != null) {
          if (File.Exists(Path + "\\" + DestFileName)) {
            if (System.Windows.Forms.MessageBox.Show(
                                               "File " + Path + "\\" + DestFileName + " already exists, do you want to overwrite it?",
                                               "Warning", MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Warning,
                                                MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes) {
              // The old file is deleted first because File.Move refuses to replace an existing
              // destination.
              File.Delete(Path + "\\" + DestFileName);
              File.Move(FileName, Path + "\\" + DestFileName);
            }
          } else {
            File.Move(FileName, Path + "\\" + DestFileName);
          }
        }
        return true;
      }
    }
    /// <summary>
    /// One Requires element of a widget manifest. Manifest stays null when no InstallXml attribute
    /// is given, and Install is set later by the version comparison in InstallWidget.
    /// </summary>
    private class RequiredProvider
    {
      public string Manifest;
      /// <summary>
      /// Always overwritten during parsing, because the Version attribute is mandatory on Requires.
      /// </summary>
      public string Version = "0";
      public string Type;
      public bool Install;
    }
    #region WidgetInstall

    /// <summary>
    /// Values collected while streaming a widget manifest; most of them are written as attributes
    /// of the widget's entry in widgets.xml.
    /// </summary>
    private class WidgetInstallInfo
    {
      public string IconFile;
      public string WidgetFile;
      public string UniqueID;
      public string FriendlyName;
      public string ConfiguratorType;
      public string ConfiguratorAssembly;
      public string DragBoundBox;
      /// <summary>
      /// Parsed with the invariant culture and compared against the installed version string, which
      /// is parsed the same way.
      /// </summary>
      public float Version;
      public float Width;
      public float Height;
      public float IconTop;
      public float IconLeft;
      public string Template;
      /// <summary>
      /// Stored lowercased and copied verbatim into widgets.xml; it is not interpreted here.
      /// </summary>
      public string DisableAutoScaling;
      public List<RequiredProvider> Providers = new List<RequiredProvider>();
      public List<ResourceCopy> Resources = new List<ResourceCopy>();

    }

    
    /// <summary>
    /// Shared by every method here. InstallWidget and UninstallWidget clear it first, while
    /// GetAssemblyName and InstallProvider only write it. GetAssemblyName writes its
    /// missing-attribute message only while the value is still null.
    /// </summary>
    public static string LastError;

    /// <summary>
    /// Resolves baseDir and baseDir\relative to absolute paths, then checks that the second starts
    /// with the first plus a trailing separator. Example: baseDir C:\App\icons with ..\x.png
    /// resolves to C:\App\x.png, which does not start with C:\App\icons\, so the result is false.
    /// The added separator stops C:\App\iconsX from matching C:\App\icons. An empty baseDir means
    /// the current directory, and any exception from path resolution yields false.
    /// </summary>
    private static bool IsContained(string baseDir, string relative)
    {
      try {
        string root = Path.GetFullPath((string.IsNullOrEmpty(baseDir) ? "." : baseDir).Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath((root + relative).Replace('\\', Path.DirectorySeparatorChar));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
      } catch {
        return false;
      }
    }

    /// <summary>
    /// The steps run in a fixed order: check for installed\&lt;id&gt;.xml, find the widgets.xml
    /// entry, delete the widget and icon files, remove the entry and save, run the configurator
    /// step, process the saved manifest's Remove list, drop any simple_config.xml entry, then
    /// delete the saved manifest. A failure partway leaves the earlier steps done.
    /// </summary>
    public static bool UninstallWidget(string UniqueID)
    {
      LastError = null;
      string AppPath = ConfigProvider.AppPath;
      if (!File.Exists(AppPath + "\\installed\\" + UniqueID + ".xml")) {
        LastError = "Could not find " + AppPath + "\\installed\\" + UniqueID + ".xml";
        return false;
      }
      XmlDocument doc = new XmlDocument();

      doc.Load(AppPath + "\\widgets.xml");
      string ConfiguratorAssembly = null;
      // Selects the Widget element whose UniqueID attribute equals the given id.
      XmlNode node = doc.DocumentElement.SelectSingleNode("/Widgets/Widget[@UniqueID='" + UniqueID + "']");
      if (node == null) {
        LastError = "Could not find widget on widgets.xml.";
        return false;
      }
      try {
        // The stored Widget and Icon values already carry their widgets\ and icons\ prefixes, so
        // they are joined directly to AppPath.
        File.Delete(AppPath + "\\" + node.Attributes["Widget"].Value);
      } catch (Exception ex) {
        LastError = "Could not delete Widget File [" + AppPath + "\\" + node.Attributes["Widget"].Value + "] Error: " + ex.Message;
        return false;
      }
      try {
        File.Delete(AppPath + "\\" + node.Attributes["Icon"].Value);
      } catch (Exception ex) {
        LastError = "Could not delete Icon File [" + AppPath + "\\" + node.Attributes["Icon"].Value + "] Error: " + ex.Message;
        return false;
      }
      // Read before the node is removed from the document below.
      if (node.Attributes["Configurator"] != null) {
        ConfiguratorAssembly = node.Attributes["Configurator"].Value;
      }
      doc.DocumentElement.RemoveChild(node);
      doc.Save(AppPath + "\\widgets.xml");
      if (ConfiguratorAssembly != null) {
        // Runs WInstaller.exe from the executing assembly's folder in a separate AppDomain with
        // "-confun" and the quoted Type@File configurator string, then unloads that domain. The
        // per-id configurator dll is deleted afterwards. If that file is absent, the delete has
        // nothing to remove.
        AppDomain Domain = AppDomain.CreateDomain("ConfigDomain", null);
        Domain.ExecuteAssembly(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "\\WInstaller.exe", null, new string[] { "-confun", "\"" + ConfiguratorAssembly + "\"" });
        AppDomain.Unload(Domain);
        File.Delete(AppPath + "\\configurators\\" + UniqueID + ".Configurator.dll");
      }
      doc = new XmlDocument();
      // Turning off the resolver keeps the reader from fetching external resources that the saved
      // manifest references.
      doc.XmlResolver = null;
      doc.Load(AppPath + "\\installed\\" + UniqueID + ".xml");
      // Each Remove entry has one of three forms: a single FileName, a FilePattern, or neither,
      // which deletes the whole Path directory. Entries whose Path contains ".." or does not exist
      // are skipped.
      XmlNodeList Resources = doc.DocumentElement.SelectNodes("/WidgetDefinition/Uninstall/Remove");
      if (Resources != null) {
        foreach (XmlNode n in Resources) {
          if (n.Attributes["Path"].Value.IndexOf("..") == -1) {                        
            if (Directory.Exists(AppPath + "\\" + n.Attributes["Path"].Value)) {
              if (n.Attributes["FileName"] != null) {
                // The file name must also resolve inside its Path before it is deleted.
                if (IsContained(AppPath + "\\" + n.Attributes["Path"].Value, n.Attributes["FileName"].Value) &&
                    File.Exists(AppPath + "\\" + n.Attributes["Path"].Value + "\\" + n.Attributes["FileName"].Value))
                  File.Delete(AppPath + "\\" + n.Attributes["Path"].Value + "\\" + n.Attributes["FileName"].Value);
              } else if (n.Attributes["FilePattern"] != null) {
                // Matches the pattern in that directory only, not in subdirectories.
                string[] DelFiles = Directory.GetFiles(AppPath + "\\" + n.Attributes["Path"].Value, n.Attributes["FilePattern"].Value);
                foreach (string s in DelFiles)
                  File.Delete(s);
              } else if (n.Attributes["Path"].Value.Trim('\\', '/', '.', ' ') != "") {
                Directory.Delete(AppPath + "\\" + n.Attributes["Path"].Value, true);
              }
            }
          }
        }
      }
      // A SimpleConfigurator element in the saved manifest means simple_config.xml holds an entry
      // for this id. The file is saved even when no matching entry is found.
      node = doc.DocumentElement.SelectSingleNode("/WidgetDefinition/SimpleConfigurator");
      if (node != null) {
        doc = new XmlDocument();
        doc.Load(AppPath + "\\configurators\\simple_config.xml");
        node = doc.DocumentElement.SelectSingleNode("/Configs/Widget[@UniqueID='" + UniqueID + "']");
        if (node != null)
          doc.DocumentElement.RemoveChild(node);
        doc.Save(AppPath + "\\configurators\\simple_config.xml");
      }
      // The saved manifest is removed last, after it has been used for the Remove and
      // SimpleConfigurator steps.
      File.Delete(AppPath + "\\installed\\" + UniqueID + ".xml");
      return true;
    }

    /// <summary>
    /// Parameters: manifest is the deployment manifest path; cmdProv holds installed providers
    /// keyed by type, and InstallProvider adds to it; ids holds installed widgets keyed by
    /// UniqueID. The method parses, validates, handles an existing install, installs providers,
    /// commits resources and the configurator, moves files, and finally updates widgets.xml.
    /// Progress is raised with a null sender at several points.
    /// </summary>
    public static bool InstallWidget(string manifest, Dictionary<string, PInfo> cmdProv, Dictionary<string, WInfo> ids, EventHandler Progress)
    {
      LastError = null;
      bool ForceUninstall = false;
      string AppPath = ConfigProvider.AppPath;
      // Every source file named by the manifest is taken relative to this folder.
      string WidgetDir = Path.GetDirectoryName(manifest.Replace('\\', Path.DirectorySeparatorChar));
      XmlTextReader doc = null;
      if (!Directory.Exists(AppPath + "\\custom\\"))
        Directory.CreateDirectory(AppPath + "\\custom\\");
      WidgetInstallInfo info = null;
      try {
        doc = new XmlTextReader(manifest);
        doc.XmlResolver = null;
        info = new WidgetInstallInfo();
        // MoveToAttribute repositions the reader onto an attribute and the next Read resumes from
        // there. A repeated Widget, UniqueID or Dimensions element overwrites earlier values,
        // while Directory, Resource and Requires entries accumulate.
        while (doc.Read() && !doc.EOF) {
          if (doc.Name == "WidgetDefinition" && doc.NodeType == XmlNodeType.Element) {
            // Only a case-insensitive "true" sets the flag; any other value clears it.
            if (doc.MoveToAttribute("ForceUninstall")) {
              if (doc.Value.ToLower() == "true")
                ForceUninstall = true;
              else
                ForceUninstall = false;
            }
          } else if (doc.Name == "SimpleConfigurator" && doc.NodeType == XmlNodeType.Element) {
            // The two configurator kinds exclude each other, so whichever element comes second
            // fails.
            if (info.ConfiguratorType != null) {
              LastError = "Cannot declare simple Configurator and Configurator. Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            info.ConfiguratorType = "@Simple";
            info.ConfiguratorAssembly = doc.ReadInnerXml();
          } else if (doc.Name == "Directory" && doc.NodeType == XmlNodeType.Element) {
            if (!doc.MoveToAttribute("Name")) {
              LastError = "Missing Name attribute Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            // ".." anywhere in the name is rejected, including inside names such as "a..b".
            if (doc.Value.IndexOf("..") != -1) {
              LastError = "Cannot create a diretory below application path.";

              return false;
            }
            if (!Directory.Exists(AppPath + "\\custom\\")) {
              Directory.CreateDirectory(AppPath + "\\custom\\");
            }
            string Dest = doc.Value;
            // An empty Name makes this index throw; the outer catch turns that into the generic
            // read error.
            if (Dest[0] == '\\')
              Dest = Dest.Substring(1);
            ResourceCopy res = new ResourceCopy();
            res.Path = AppPath + "\\custom\\" + Dest;
            info.Resources.Add(res);
          } else if (doc.Name == "Resource" && doc.NodeType == XmlNodeType.Element) {
            if (!doc.MoveToAttribute("Name")) {
              LastError = "Missing Name attribute Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            // Any name containing ".exe" prompts the user. Declining returns false without setting
            // LastError.
            if (doc.Value.IndexOf(".exe") != -1) {
              if (System.Windows.Forms.MessageBox.Show("Widget requires to copy an executable file, allow it? "+ doc.LineNumber + " File: " + manifest, "Warning", MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Warning,
                                                MessageBoxDefaultButton.Button1) != System.Windows.Forms.DialogResult.Yes)
                return false;
            }
            if (doc.Value.IndexOf("..") != -1) {
              LastError = "Cannot copy a file not contained on the deployment zip.";

              return false;
            }
            string FileName = doc.Value;

            if (!doc.MoveToAttribute("Destination")) {
              LastError = "Missing Destination attribute Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (doc.Value.IndexOf("..") != -1) {
              LastError = "Cannot copy a file outside \\custom directory.";
              return false;
            }
            string Dest = doc.Value;
            if (Dest[0] == '\\')
              Dest = Dest.Substring(1);
            ResourceCopy res = new ResourceCopy();
            res.Path = AppPath + "\\custom\\" + Dest;
            // Source is WidgetDir\Name, and the destination keeps the same relative Name under
            // Path.
            res.FileName = WidgetDir + "\\" + FileName;
            res.DestFileName = FileName;
            info.Resources.Add(res);
          } else if (doc.Name == "Widget" && doc.NodeType == XmlNodeType.Element) {
            // Progress fires once per Widget, UniqueID and Dimensions element, so the number of
            // calls depends on the manifest.
            if (Progress != null)
              Progress(null, EventArgs.Empty);
            if (!doc.MoveToAttribute("FriendlyName")) {
              LastError = "Invalid widget install xml (missing FriendlyName). Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            info.FriendlyName = doc.Value;
            if (doc.MoveToAttribute("Template"))
              info.Template = doc.Value.ToLower();


            if (!doc.MoveToAttribute("Icon")) {
              LastError = "Invalid widget install xml (Missing Icon Attribute). Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            info.IconFile = doc.Value;

            if (!doc.MoveToAttribute("Widget")) {
              LastError = "Invalid widget install xml. Line: (Missing Widget Attribute)" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            info.WidgetFile = doc.Value;


          } else if (doc.Name == "UniqueID" && doc.NodeType == XmlNodeType.Element) {
            if (Progress != null)
              Progress(null, EventArgs.Empty);
            if (!doc.MoveToAttribute("Value")) {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            info.UniqueID = doc.Value;
            // A missing Version becomes 0. The invariant culture means "1.5" parses as 1.5 under
            // any system locale.
            if (doc.MoveToAttribute("Version")) {
              try {
                info.Version = float.Parse(doc.Value, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
              } catch {
                LastError = "Invalid Version on Manifest";
                return false;
              }
            } else
              info.Version = 0;
          } else if (doc.Name == "Dimensions" && doc.NodeType == XmlNodeType.Element) {
            if (Progress != null)
              Progress(null, EventArgs.Empty);

            // All four of Width, Height, IconLeft and IconTop are required. A missing or
            // unparsable value gives the same generic message.
            if (!doc.MoveToAttribute("Width")) {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            try {
              info.Width = float.Parse(doc.Value, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            } catch {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (!doc.MoveToAttribute("Height")) {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            try {
              info.Height = float.Parse(doc.Value, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            } catch {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (!doc.MoveToAttribute("IconLeft")) {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            try {
              info.IconLeft = float.Parse(doc.Value, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            } catch {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (!doc.MoveToAttribute("IconTop")) {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            try {
              info.IconTop = float.Parse(doc.Value, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            } catch {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (doc.MoveToAttribute("DragBoundBox"))
              info.DragBoundBox = doc.Value;
            if (doc.MoveToAttribute("DisableAutoScaling"))
              info.DisableAutoScaling = doc.Value.ToLower();
          } else if (doc.Name == "Requires" && doc.NodeType == XmlNodeType.Element) {

            // ProviderType and Version are required. An optional InstallXml must resolve inside
            // WidgetDir and becomes the manifest that InstallProvider reads.
            RequiredProvider prov = new RequiredProvider();
            if (!doc.MoveToAttribute("ProviderType")) {
              LastError = "Missing ProviderType Attribute Line: " + doc.LineNumber;
              return false;
            }
            prov.Type = doc.Value;
            if (!doc.MoveToAttribute("Version")) {
              LastError = "Missing Version Attribute Line: " + doc.LineNumber;
              return false;
            }
            prov.Version = doc.Value;
            if (doc.MoveToAttribute("InstallXml")) {
              if (!IsContained(WidgetDir, doc.Value)) {
                LastError = "Cannot read a provider manifest not contained on the deployment zip.";
                return false;
              }
              prov.Manifest = WidgetDir + "\\" + doc.Value;
            }
            info.Providers.Add(prov);
          } else if (doc.Name == "Configurator" && doc.NodeType == XmlNodeType.Element) {
            if (info.ConfiguratorType != null) {
              LastError = "Cannot declare simple Configurator and Configurator. Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (!doc.MoveToAttribute("Type")) {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            info.ConfiguratorType = doc.Value;
            if (!doc.MoveToAttribute("Assembly")) {
              LastError = "Invalid widget install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            info.ConfiguratorAssembly = doc.Value;
          }

        }
      } catch {
        // Any exception during parsing, including the empty-name index error, is reported with
        // this fixed message.
        LastError = "Error reading widgets_def.xml";
        return false;
      } finally {
        // The reader is closed on every exit from the try, including the early returns above.
        if (doc != null) doc.Close();
      }
      if (info.IconFile == null || info.WidgetFile == null) {
        LastError = "Widget definition file does not specify Icon o Widget file.";
        return false;
      }
      // Each file must resolve inside both the deployment folder and its target folder. Example:
      // "sub\a.png" passes both checks, while "..\a.png" fails the first.
      if (!IsContained(WidgetDir, info.IconFile) || !IsContained(AppPath + "\\icons", info.IconFile) ||
          !IsContained(WidgetDir, info.WidgetFile) || !IsContained(AppPath + "\\widgets", info.WidgetFile)) {
        LastError = "Icon or Widget file must be contained on the deployment zip and the application directories.";
        return false;
      }
      // UniqueID becomes part of file names, so it must stay inside installed and configurators.
      if (info.UniqueID == null ||
          (!IsContained(AppPath + "\\installed", info.UniqueID + ".xml") ||
           !IsContained(AppPath + "\\configurators", info.UniqueID + ".Configurator.dll"))) {
        LastError = "Invalid UniqueID on Manifest";
        return false;
      }
      // A custom configurator assembly must come from the deployment folder; a simple configurator
      // has no file to check.
      if (info.ConfiguratorType != null && info.ConfiguratorType != "@Simple" &&
          (info.ConfiguratorAssembly == null || !IsContained(WidgetDir, info.ConfiguratorAssembly))) {
        LastError = "Cannot copy a configurator not contained on the deployment zip.";
        return false;
      }
      IConfigurator Configurator = null;


      // For an id that is already installed, the stored Icon and Widget values, compared
      // lowercased with their prefixes, must match this manifest, and the installed version must
      // not be higher. Example: installed "1.2" with manifest version 1.0 gives the higher-version
      // message. Equal files with version 1.2 or above go on to the upgrade prompt.
      if (ids.ContainsKey(info.UniqueID)) {
        WInfo wi = ids[info.UniqueID];
        if (wi.IconFile.ToLower() != "icons\\" + info.IconFile.ToLower() ||
            wi.WidgetFile.ToLower() != "widgets\\" + info.WidgetFile.ToLower() ||
            float.Parse(wi.Version, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) > info.Version) {
          if (float.Parse(wi.Version, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) > info.Version)
            LastError = "There is another widget with the same ID and higher version already installed.";
          else
            LastError = "There is another widget with the same ID already installed.";
          return false;
        } else {
          if (System.Windows.Forms.MessageBox.Show("Would you like to upgrade " + info.FriendlyName + " widget current version?", "Warning", MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Warning,
                                                MessageBoxDefaultButton.Button1) != System.Windows.Forms.DialogResult.Yes)
            return false;
          // ForceUninstall runs a full UninstallWidget first. Otherwise an existing configurator
          // is passed to WInstaller.exe with "-confup" in its own AppDomain.
          if (ForceUninstall) {
            UninstallWidget(info.UniqueID);
          } else {
            if (wi.Configurator != null) {
              AppDomain Domain = AppDomain.CreateDomain("ConfigDomain", null);
              Domain.ExecuteAssembly(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "\\WInstaller.exe", null, new string[] { "-confup", "\"" + wi.Configurator + "\"" });
              AppDomain.Unload(Domain);
            }
          }
        }
      }
      // Decides Install for each requirement. When the type is already present, the assembly named
      // by the requirement's manifest, or the existing one when there is none, must equal the
      // installed assembly. Install is then true only if the installed version is strictly lower.
      // Example: installed 1.2.0 with required "1.3" compares minor 2 < 3, so Install is true;
      // required "1.2" gives false. Non-numeric version parts throw from int.Parse here.
      foreach (RequiredProvider req in info.Providers) {
        if (cmdProv.ContainsKey(req.Type)) {
          PInfo ExProv = cmdProv[req.Type];
          string AssemblyName = req.Manifest == null ? ExProv.AssemblyDll : GetAssemblyName(req.Manifest);
          if (AssemblyName == null) return false;
          if (ExProv.AssemblyDll != AssemblyName) {
            LastError = "There is already a provider with the same type, but on a different assembly.";
            return false;
          }
          
          string[] ver = req.Version.Split('.');
          int major = int.Parse(ver[0]);
          int minor = ver.Length > 1 ? int.Parse(ver[1]) : 0;
          int build = ver.Length > 2 ? int.Parse(ver[2]) : 0;
          req.Install = ExProv.Major < major || (ExProv.Major == major && ExProv.Minor < minor) || (ExProv.Major == major && ExProv.Minor == minor && ExProv.Build < build) ;
        } else {
          // A type that is not registered yet is always installed.
          req.Install = true;
        }
      }
      if (Configurator != null)
        Configurator.Uninstalling(true);

      // Providers are installed before any widget file is moved, so a failing provider leaves the
      // widget files in the deployment folder. A requirement with no InstallXml reaches
      // InstallProvider with a null manifest, and the reader constructor then throws inside that
      // method's try.
      foreach (RequiredProvider req in info.Providers) {
        if (req.Install && !InstallProvider(req.Manifest, cmdProv, null))
          return false;
      }
      foreach (ResourceCopy res in info.Resources)
        res.Commit();
      // A simple configurator stores its text in simple_config.xml; a custom one moves its
      // assembly into configurators.
      if (info.ConfiguratorType != null) {
        if (info.ConfiguratorType == "@Simple") {
          XmlDocument SimpleConfigurators = new XmlDocument();
          SimpleConfigurators.Load(AppPath + "\\configurators\\simple_config.xml");
          // Finds or creates the entry for this id, then replaces its text.
          XmlNode n = SimpleConfigurators.DocumentElement.SelectSingleNode("/Configs/Widget[@UniqueID='" + info.UniqueID + "']");
          if (n == null) {
            n = SimpleConfigurators.CreateNode(XmlNodeType.Element, "Widget", "");
            n.Attributes.Append(SimpleConfigurators.CreateAttribute("UniqueID"));
            n.Attributes["UniqueID"].Value = info.UniqueID;
            SimpleConfigurators.DocumentElement.AppendChild(n);
          }
          n.InnerText = info.ConfiguratorAssembly;
          SimpleConfigurators.Save(AppPath + "\\configurators\\simple_config.xml");
          SimpleConfigurators = null;
        } else {
          // The rename to <id>.Configurator.dll matches the file name UninstallWidget deletes and
          // the assembly half written to widgets.xml.
          string FileName = AppPath + "\\configurators\\" + info.UniqueID + ".Configurator.dll";
          if (File.Exists(FileName))
            File.Delete(FileName);
          File.Move(WidgetDir + "\\" + info.ConfiguratorAssembly, FileName);
        }
      }
      // Existing targets are deleted because File.Move will not overwrite them.
      if (File.Exists(AppPath + "\\installed\\" + info.UniqueID + ".xml"))
        File.Delete(AppPath + "\\installed\\" + info.UniqueID + ".xml");
      if (File.Exists(AppPath + "\\icons\\" + info.IconFile))
        File.Delete(AppPath + "\\icons\\" + info.IconFile);
      if (File.Exists(AppPath + "\\widgets\\" + info.WidgetFile))
        File.Delete(AppPath + "\\widgets\\" + info.WidgetFile);
      if (Progress != null)
        Progress(null, EventArgs.Empty);
      // The manifest itself is kept as installed\<id>.xml so that UninstallWidget can read its
      // Uninstall and SimpleConfigurator sections.
      File.Move(WidgetDir + "\\" + info.IconFile, AppPath + "\\icons\\" + info.IconFile);
      File.Move(WidgetDir + "\\" + info.WidgetFile, AppPath + "\\widgets\\" + info.WidgetFile);
      File.Move(manifest, AppPath + "\\installed\\" + info.UniqueID + ".xml");
      if (Progress != null)
        Progress(null, EventArgs.Empty);
      #region INJECT
      // An existing entry is reused, otherwise a new element is built. Appending an attribute with
      // a name already present replaces the old one. Optional attributes are only written when the
      // new manifest sets them, so a value from an earlier install stays otherwise.
      XmlDocument doc2 = new XmlDocument();
      doc2.Load(AppPath + "\\widgets.xml");
      XmlNode node = doc2.DocumentElement.SelectSingleNode("/Widgets/Widget[@UniqueID='" + info.UniqueID + "']");
      if (node == null) {
        node = doc2.CreateNode(XmlNodeType.Element, "Widget", "");
      }
      node.Attributes.Append(doc2.CreateAttribute("Widget"));
      node.Attributes.Append(doc2.CreateAttribute("Icon"));
      node.Attributes.Append(doc2.CreateAttribute("UniqueID"));
      node.Attributes.Append(doc2.CreateAttribute("Width"));
      node.Attributes.Append(doc2.CreateAttribute("Height"));
      node.Attributes.Append(doc2.CreateAttribute("IconLeft"));
      node.Attributes.Append(doc2.CreateAttribute("IconTop"));
      node.Attributes.Append(doc2.CreateAttribute("Version"));
      node.Attributes.Append(doc2.CreateAttribute("FriendlyName"));
      if (info.DisableAutoScaling != null) {
        node.Attributes.Append(doc2.CreateAttribute("DisableAutoScaling"));
        node.Attributes["DisableAutoScaling"].Value = info.DisableAutoScaling;
      }
      if (info.Template != null) {
        node.Attributes.Append(doc2.CreateAttribute("Template"));
        node.Attributes["Template"].Value = info.Template;
      }
      if (info.ConfiguratorType != null) {
        node.Attributes.Append(doc2.CreateAttribute("Configurator"));
        if (info.ConfiguratorType == "@Simple") {
          // Both branches produce the Type@File form that GetConfigurator splits on '@'.
          node.Attributes["Configurator"].Value = "FEConfigurators.CommonConfigurator@FEConfigurators.dll";
        }else node.Attributes["Configurator"].Value = info.ConfiguratorType + "@" + info.UniqueID + ".Configurator.dll";
      }

      if (info.DragBoundBox != null) {
        node.Attributes.Append(doc2.CreateAttribute("DragBoundBox"));
        node.Attributes["DragBoundBox"].Value = info.DragBoundBox;
      }

      // The invariant culture writes 1.5f as "1.5", matching how the installed version is parsed
      // back during the upgrade check.
      node.Attributes["Version"].Value = info.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
      node.Attributes["FriendlyName"].Value = info.FriendlyName;
      // These prefixed paths are what UninstallWidget joins to AppPath and what the upgrade
      // comparison expects.
      node.Attributes["Widget"].Value = "widgets\\" + info.WidgetFile;
      node.Attributes["Icon"].Value = "icons\\" + info.IconFile;
      node.Attributes["UniqueID"].Value = info.UniqueID;
      node.Attributes["Width"].Value = info.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
      node.Attributes["Height"].Value = info.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
      node.Attributes["IconLeft"].Value = info.IconLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
      node.Attributes["IconTop"].Value = info.IconTop.ToString(System.Globalization.CultureInfo.InvariantCulture);
      // A newly created node has no parent until it is appended here.
      if (node.ParentNode == null)
        doc2.DocumentElement.AppendChild(node);
      doc2.Save(AppPath + "\\widgets.xml");
      #endregion
      if (Progress != null)
        Progress(null, EventArgs.Empty);
      return true;
    }

    /// <summary>
    /// Returns the InstallAssembly value of the first Provider element that has one. If none is
    /// found, or reading fails, it returns null and leaves a message in LastError.
    /// </summary>
    public static string GetAssemblyName(string manifest)
    {
      XmlTextReader doc = null;
      try {
        doc = new XmlTextReader(manifest);
        doc.XmlResolver = null;
        while (doc.Read() && !doc.EOF) {
          if (doc.Name == "Provider" && doc.NodeType == XmlNodeType.Element) {
            if (doc.MoveToAttribute("InstallAssembly")) {
              return doc.Value;              
            }
          }
        }
      } catch {
        LastError = "Error reading " + manifest;
      } finally {
        if (doc != null) doc.Close();
      }
      // A read-error message recorded above is kept rather than replaced.
      if (LastError == null)
        LastError = "Missing InstallAssembly attribute on " + manifest;
      return null;
    }
    /// <summary>
    /// Parses a provider manifest, checks that the assembly and its dll dependencies resolve inside
    /// both the deployment folder and providers, and refuses versions not strictly newer than the
    /// installed provider of the same type. It then moves the files, commits resources, updates
    /// cmd_providers.xml and the provs dictionary.
    /// </summary>
    public static bool InstallProvider(string manifest, Dictionary<string, PInfo> provs, EventHandler Progress)
    {
      string AppPath = ConfigProvider.AppPath;
      // The null-conditional lets a null manifest reach the reader constructor below, where the
      // exception is caught.
      string ProvDir = Path.GetDirectoryName(manifest?.Replace('\\', Path.DirectorySeparatorChar));
      XmlTextReader doc = null;
      if (Progress != null)
        Progress(null, EventArgs.Empty);
      PInfo info = new PInfo();
      string Dest = null;
      
      List<string> Dependencies = new List<string>();
      List<ResourceCopy> Resources = new List<ResourceCopy>();
      try {
        doc = new XmlTextReader(manifest);
        doc.XmlResolver = null;
        while (doc.Read() && !doc.EOF) {
          if (doc.Name == "Provider" && doc.NodeType == XmlNodeType.Element) {
            if (Progress != null)
              Progress(null, EventArgs.Empty);
            if (!doc.MoveToAttribute("ProviderType")) {
              LastError = "Invalid Provider install xml. Line: " + doc.LineNumber + " File: " + manifest;

              return false;
            }
            info.Type = doc.Value;
            if (!doc.MoveToAttribute("InstallAssembly")) {
              LastError = "Missing InstallAssembly attribute.";

              return false;
            }
            info.AssemblyDll = doc.Value;
            // VersionInfo.Get receives the assembly path and info. The Major, Minor and Build
            // values compared below are not set anywhere else in this method.
            if (!VersionInfo.Get(ProvDir + "\\" + info.AssemblyDll, info)) {
              LastError = "Could not detect file version.";
              return false;
            }
          } else if (doc.Name == "Dependency" && doc.NodeType == XmlNodeType.Element) {
            if (!doc.MoveToAttribute("FileName")) {
              LastError = "Missing FileName attribute Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            // Any name containing ".dll" is accepted as a dependency.
            if (doc.Value.IndexOf(".dll") == -1) {
              LastError = "Dependencies can only be dll files.";
              return false;
            }
            Dependencies.Add(doc.Value);
          } else if (doc.Name == "Directory" && doc.NodeType == XmlNodeType.Element) {
            if (!doc.MoveToAttribute("Name")) {
              LastError = "Missing Name attribute Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (doc.Value.IndexOf("..") != -1) {
              LastError = "Cannot create a diretory below application path.";

              return false;
            }
            if (!Directory.Exists(AppPath + "\\custom\\")) {
              Directory.CreateDirectory(AppPath + "\\custom\\");
            }
            Dest = doc.Value;
            if (Dest[0] == '\\')
              Dest = Dest.Substring(1);
            ResourceCopy res = new ResourceCopy();
            res.Path = AppPath + "\\custom\\" + Dest;
            Resources.Add(res);
          } else if (doc.Name == "Resource" && doc.NodeType == XmlNodeType.Element) {
            if (!doc.MoveToAttribute("Name")) {
              LastError = "Missing Name attribute Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (doc.Value.IndexOf(".exe") != -1) {
              if (System.Windows.Forms.MessageBox.Show("Provider requires to copy an executable file, allow it? " + doc.LineNumber + " File: " + manifest, "Warning", MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Warning,
                                                MessageBoxDefaultButton.Button1) != System.Windows.Forms.DialogResult.Yes)
                return false;
            }
            if (doc.Value.IndexOf("..") != -1) {
              LastError = "Cannot copy a file not contained on the deployment zip.";

              return false;
            }
            string FileName = doc.Value;

            if (!doc.MoveToAttribute("Destination")) {
              LastError = "Missing Destination attribute Line:" + doc.LineNumber + " File: " + manifest;

              return false;
            }
            if (doc.Value.IndexOf("..") != -1) {
              LastError = "Cannot copy a file outside \\custom directory.";
              return false;
            }
            Dest = doc.Value;
            if (Dest[0] == '\\')
              Dest = Dest.Substring(1);
            ResourceCopy res = new ResourceCopy();
            res.Path = AppPath + "\\custom\\" + Dest;
            res.FileName = ProvDir + "\\" + FileName;
            res.DestFileName = FileName;
            Resources.Add(res);
          }
        }
      } catch {
        LastError = "Error reading " + manifest;
        return false;
      } finally {
        if (doc != null) doc.Close();
      }
      if (info.AssemblyDll != null &&
          (!IsContained(ProvDir, info.AssemblyDll) || !IsContained(AppPath + "\\providers", info.AssemblyDll))) {
        LastError = "Provider assembly must be contained on the deployment zip and the providers directory.";
        return false;
      }
      foreach (string dep in Dependencies) {
        if (!IsContained(ProvDir, dep) || !IsContained(AppPath + "\\providers", dep)) {
          LastError = "Dependency " + dep + " must be contained on the deployment zip and the providers directory.";
          return false;
        }
      }
      // A provider already registered for this type must use the same assembly and have a strictly
      // lower version. Example: installed 2.0.1 against new 2.0.1 is refused.
      if (provs.ContainsKey(info.Type)) {
        PInfo pr = provs[info.Type];
        string AssemblyName = GetAssemblyName(manifest);
        if (AssemblyName == null) return false;
        if (pr.AssemblyDll != AssemblyName) {
          LastError = "There is already a provider with the same type, but on a different assembly.";
          return false;
        }
        if (!(pr.Major < info.Major || (pr.Major == info.Major && pr.Minor < info.Minor) || (pr.Major == info.Major && pr.Minor == info.Minor && pr.Build < info.Build))) {
          LastError = "There is a provider with a greater version already installed.";
          return false;
        }

      }
      
      if (File.Exists(AppPath + "\\providers\\" + info.AssemblyDll))
        File.Delete(AppPath + "\\providers\\" + info.AssemblyDll);
      File.Move(ProvDir + "\\" + info.AssemblyDll, AppPath + "\\providers\\" + info.AssemblyDll);
      VersionInfo vi = new VersionInfo();
      VersionInfo newvi = new VersionInfo();
      // An existing dependency is replaced only when the new file's version is strictly higher. If
      // either version cannot be read, LastError is set, the old file is kept and the loop
      // continues. Missing dependencies are moved in directly.
      foreach (string dep in Dependencies) {
        if (File.Exists(AppPath + "\\providers\\" + dep)) {
          if (!VersionInfo.Get(AppPath + "\\providers\\" + dep, vi) || !VersionInfo.Get(ProvDir + "\\" + dep, newvi)) {
            LastError = "Could not get Version information for dependency " + dep + " (it wont be installed)";
          } else if (newvi.Major > vi.Major ||
                     (newvi.Major == vi.Major && newvi.Minor > vi.Minor) ||
                     (newvi.Major == vi.Major && newvi.Minor == vi.Minor && newvi.Build > vi.Build)) {
            File.Delete(AppPath + "\\providers\\" + dep);
            File.Move(ProvDir + "\\" + dep, AppPath + "\\providers\\" + dep);
          }
        } else
          File.Move(ProvDir + "\\" + dep, AppPath + "\\providers\\" + dep);
      }
      foreach (ResourceCopy cp in Resources)
        cp.Commit();
      XmlDocument config = new XmlDocument();
      config.Load(AppPath + "\\cmd_providers.xml");
      // Finds the entry for this type or creates a new one. Appending the three attributes
      // replaces any existing ones of the same name.
      XmlElement el = (XmlElement)config.DocumentElement.SelectSingleNode("/Providers/Provider[@Type='" + info.Type + "']") ?? config.CreateElement("Provider");
      el.Attributes.Append(config.CreateAttribute("Type"));
      el.Attributes.Append(config.CreateAttribute("Assembly"));
      el.Attributes.Append(config.CreateAttribute("Version"));
      el.Attributes["Assembly"].Value = info.AssemblyDll;
      doc.MoveToAttribute("ProviderType");
      el.Attributes["Type"].Value = info.Type;
      // Written as Major.Minor.Build, the three dot-separated parts that GetProviders reads back.
      el.Attributes["Version"].Value = info.Major.ToString() + "." + info.Minor.ToString() + "." + info.Build.ToString();

      if (el.ParentNode == null)
        config.DocumentElement.AppendChild(el);
      config.Save(AppPath + "\\cmd_providers.xml");
      // Updating the caller's dictionary lets later checks that use the same dictionary see this
      // provider.
      provs[info.Type] = info;
      if (Progress != null)
        Progress(null, EventArgs.Empty);
      return true;
    }
    #endregion
    /// <summary>
    /// Splits a Type@File string, loads File from the configurators folder and creates an instance
    /// of Type. Any failure, such as a string without '@' or a type not found in the assembly, ends
    /// in the catch with LastError set, and null is returned.
    /// </summary>
    public static IConfigurator GetConfigurator(string conf)
    {
      if (conf == null)
        return null;
      string[] info = conf.Split('@');
      IConfigurator configurator = null;
      try {
        Assembly ass = Assembly.LoadFrom(ConfigProvider.AppPath + "\\configurators\\" + info[1]);
        if (ass == null) {
          LastError = "Could not Load Assembly for configurator";

          return null;
        }
        Type t = ass.GetType(info[0], false);
        configurator = (IConfigurator)Activator.CreateInstance(t);
      } catch (Exception ex) {
        LastError = "CONFIGURATOR INSTANCING ERROR:" + ex.Message;
      }
      return configurator;

    }
    #region Provider Info Loader
    /// <summary>
    /// Builds a dictionary keyed by provider type from cmd_providers.xml. Each Version must have
    /// three numeric parts, so "1.2.3" gives Major 1, Minor 2, Build 3. Fewer parts, a bad number
    /// or a duplicate type throws; the user is then shown a message box and null is returned.
    /// </summary>
    public static Dictionary<string, PInfo> GetProviders()
    {
      Dictionary<string, PInfo> d = new Dictionary<string, PInfo>();
      XmlTextReader doc = null;
      try {
        doc = new XmlTextReader(ConfigProvider.AppPath + "\\cmd_providers.xml");
        while (doc.Read() && !doc.EOF) {
          if (doc.Name == "Provider") {
            PInfo info = new PInfo();
            doc.MoveToAttribute("Type");
            info.Type = doc.Value;
            doc.MoveToAttribute("Assembly");
            info.AssemblyDll = doc.Value;
            doc.MoveToAttribute("Version");
            string[] vers = doc.Value.Split('.');
            info.Major = Int32.Parse(vers[0]);
            info.Minor = Int32.Parse(vers[1]);
            info.Build = Int32.Parse(vers[2]);
            d.Add(info.Type, info);
          }
        }
      } catch {
        System.Windows.Forms.MessageBox.Show("Error reading cmd_providers.xml");
        return null;
      } finally {
        if (doc != null) doc.Close();
      }
      return d;
    }
    #endregion
    #region Widget Info loader
    /// <summary>
    /// Builds a dictionary keyed by UniqueID from widgets.xml. A missing Version becomes "0" and
    /// Configurator stays null when absent. A duplicate UniqueID makes Add throw; the user is then
    /// shown a message box and null is returned.
    /// </summary>
    public static Dictionary<string, WInfo> GetWidgets()
    {
      Dictionary<string, WInfo> d = new Dictionary<string, WInfo>();
      XmlTextReader doc = null;
      try {
        doc = new XmlTextReader(ConfigProvider.AppPath + "\\widgets.xml");
        while (doc.Read() && !doc.EOF) {
          if (doc.Name == "Widget") {
            WInfo info = new WInfo();
            doc.MoveToAttribute("UniqueID");
            string XID = doc.Value;
            if (doc.MoveToAttribute("Version")) {
              info.Version = doc.Value;
            }else 
              info.Version = "0";
            if (doc.MoveToAttribute("Configurator")) {
              info.Configurator = doc.Value;
            }
            doc.MoveToAttribute("Icon");
            info.IconFile = doc.Value;
            doc.MoveToAttribute("Widget");
            info.WidgetFile = doc.Value;
            doc.MoveToAttribute("FriendlyName");
            info.FriendlyName = doc.Value;


            d.Add(XID, info);
          }
        }
      } catch {
        System.Windows.Forms.MessageBox.Show("Error reading widgets.xml");
        return null;
      } finally {
        if (doc != null) doc.Close();
      }
      return d;
    }
    #endregion
  }
}
