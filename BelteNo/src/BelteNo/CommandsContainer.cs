/*
 * Routes string commands from a Flash host to plugin command providers and drives the Flash movie
 * by setting variables and calling frames. Register maps each command name to its provider, and
 * providers that list no commands are kept as event-only. Load builds providers by reflection from
 * an XML file, registers them, and holds them until Initialize calls each one once. Writes to the
 * movie go under SynchRoot, and the widget methods compare the current layout to choose whether
 * WidgetDropped, WidgetMoved or WidgetClosed is raised. Also offers helpers that open registry
 * keys and write values in their existing kind.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BelteNo.Plugins.Interfaces;
using AxShockwaveFlashObjects;
using Microsoft.Win32;



namespace BelteNo
{
    public class CommandsContainer : ICommandsContainer
    {
        AxShockwaveFlash _FlashHost;
        /// <summary>
        /// Maps each command name to its provider; registering the same name again overwrites it,
        /// so the last provider wins.
        /// </summary>
        Hashtable tbl = new Hashtable(20);
        /// <summary>
        /// Holds the providers created by Load until Initialize runs them and clears the list.
        /// </summary>
        List<ICommandProvider> AllProviders = new List<ICommandProvider>();
        /// <summary>
        /// Providers whose Commands property returned null.
        /// </summary>
        List<ICommandProvider> EventProviders = new List<ICommandProvider>();
        string _AppPath;

        private BelteNoControl _Control;

        //Add a sync lock
        private Object _SynchRoot = new Object();        

        public CommandsContainer(AxShockwaveFlash _FlashHost, string appPath, BelteNoControl ctrl)
        {
            this._FlashHost = _FlashHost;
            this._AppPath = appPath;
            this._Control = ctrl;
        }
        #region Events
        public event WidgetEventHandler WidgetDropped;
        public event WidgetEventHandler WidgetMoved;
        public event WidgetEventHandler WidgetClosed;

        public int CurrentLayoutSet
        {
            get { return _Control.CurrentLayoutSet; }
        }

        #endregion

        public void Dispose()
        {
            _Control = null;
            _FlashHost = null;
            // A provider with several commands appears once per command, so each is taken once,
            // together with the event-only providers.
            List<ICommandProvider> providers = new List<ICommandProvider>(EventProviders);
            foreach (ICommandProvider p in tbl.Values)
                if (!providers.Contains(p))
                    providers.Add(p);
            foreach (ICommandProvider p in providers)
            {
                p.Dispose();
                p.Container = null;
            }

            // tbl is left null, so Register and HandleCommand must not be called after Dispose.
            tbl.Clear();
            tbl = null;
            EventProviders.Clear();
        }
        public string AppPath
        {
            get { return _AppPath; }
        }

        //Need sync object for concurrent access to the flash host
        public Object SynchRoot
        {
            get 
            {
                return _SynchRoot;
            }
        }
        public AxShockwaveFlash FlashHost
        {
            get { return _FlashHost; }
            set { _FlashHost = value; }
        }
        public void Register(ICommandProvider provider)
        {
            provider.Container = this;
            // A null list marks an event-only provider; an empty array registers nothing and the
            // provider lands in neither collection.
            string[] cmds = provider.Commands;
            if (cmds != null)
            {
                foreach (string c in cmds)
                {
                    tbl[c] = provider;
                }
            }
            else
            {
                EventProviders.Add(provider);
            }
        }
        public void HandleCommand(string cmd, string arg)
        {                        
            // The Hashtable indexer gives null for an unknown key, so an unregistered command
            // shows a message box instead of throwing.
            if (tbl[cmd] != null)
            {                            
                ((ICommandProvider)tbl[cmd]).DoFSCommand(cmd, arg);                
            }
            else
            {
                MessageBox.Show("NO HANDLER: " + cmd);
            }
        }
        public void Load(string fileName, string assPath)
        {
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(fileName);
                // Each Provider element needs Type and Assembly attributes; when one is missing,
                // the line number is shown and only that element is skipped.
                while (reader.Read() && !reader.EOF)
                {
                    if (reader.Name == "Provider" && reader.NodeType == XmlNodeType.Element)
                    {
                        if (!reader.MoveToAttribute("Type"))
                        {
                            MessageBox.Show("Missing Type on Provider definition. Line:" + reader.LineNumber);
                            continue;
                        }
                        string type = reader.Value;
                        if (!reader.MoveToAttribute("Assembly"))
                        {
                            MessageBox.Show("Missing Assembly on Provider definition. Line:" + reader.LineNumber);
                            continue;
                        }
                        ICommandProvider provider;
                        try
                        {
                            // The assembly path is assPath, a backslash and the Assembly
                            // attribute, with backslashes then turned into the platform separator:
                            // "plugins" and "Foo.dll" give "plugins\Foo.dll" on Windows.
                            Assembly a = Assembly.LoadFrom((assPath + "\\" + reader.Value).Replace('\\', System.IO.Path.DirectorySeparatorChar));
                            if (a == null)
                            {
                                MessageBox.Show("Could not Load Assembly on Provider definition. Line:" + reader.LineNumber);
                                continue;
                            }
                            // With false, an unknown type name yields null, and CreateInstance
                            // then throws; that error, and a type that is not an ICommandProvider,
                            // end up in the catch below as a "LOAD:" message.
                            Type t = a.GetType(type, false);
                            provider = (ICommandProvider)Activator.CreateInstance(t);
                            // Added here so Initialize reaches it later; Register alone does not
                            // track it.
                            AllProviders.Add(provider);
                            Register(provider);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("LOAD:" + ex.Message);
                        }
                    }
                }
            }
            catch
            {
                // A missing or malformed file ends the read here; providers loaded before the
                // failure stay registered.
                MessageBox.Show("Error reading " + fileName);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        public void RaiseEvent(string name, string param)
        {
            // Holding SynchRoot keeps each SetVariable paired with its TCallFrame, so concurrent
            // callers cannot overwrite the shared movie variable between the two calls.
            lock (SynchRoot)
            {
                // Name and param are joined with a tab, e.g. "Clicked\tok".
                this.FlashHost.SetVariable("_level0.LastEvent", name + "\t" + param);             
                this.FlashHost.TCallFrame("_level0/", 3);
            }

        }

        public void DropWidget(string uniqueID, float x, float y)
        {
            // -1 is passed to the movie unchanged as the frame.
            DropWidget(uniqueID, x, y, -1);
        }         

        public void DropWidget(string uniqueID, float x, float y, int frame)
        {
            // Written with a '.' whatever the culture, as the movie and CurrentCoords read them.
            string xs = x.ToString(CultureInfo.InvariantCulture);
            string ys = y.ToString(CultureInfo.InvariantCulture);
            lock (SynchRoot)
            {                
                // The movie receives "id;x;y;frame", e.g. "clock;12.5;40;-1".
                FlashHost.SetVariable("_level0.LoadingWidget", uniqueID + ';' + xs + ';' + ys + ';' + frame.ToString());
                FlashHost.TCallFrame("_level0/", 4);

                // Layout entries are keyed by the id plus "W". When Changed reports true for the
                // new coordinates, WidgetMoved is raised, otherwise WidgetDropped. Handlers run
                // while SynchRoot is held; lock is reentrant, so they may call back into this
                // container on the same thread.
                if (_Control.CurrentLayout.Changed(uniqueID + "W", xs, ys))
                {
                    RiseWidgetMoved(uniqueID, xs, ys);
                }
                else
                {
                    RiseWidgetDropped(uniqueID, xs, ys);
                }
            }            
        }
        public void CloseWidget(string uniqueID)
        {
            lock (SynchRoot)
            {
                // Only the id is sent, and frame 5 is called.
                FlashHost.SetVariable("_level0.LoadingWidget", uniqueID);
                FlashHost.TCallFrame("_level0/", 5);

                // WidgetClosed is raised only when the layout still holds the widget after the
                // frame call.
                if (_Control.CurrentLayout.Contains(uniqueID + "W"))
                {
                    RiseWidgetClosed(uniqueID);
                }
            }            
        }

        public void SetRegistryValue(RegistryKey k, string name, string value)
        {
            // The value name must already exist, because its current kind decides how the string
            // is converted and is written back unchanged.
            RegistryValueKind valueKind = k.GetValueKind(name);
            switch (valueKind)
            {
                case RegistryValueKind.Binary:
                    // Decodes a hex string two characters per byte: '0'-'9' and 'a'-'f' are found
                    // by range, and any other character is taken as an uppercase 'A'-'F'. For
                    // "1F", '1' gives 1, shifted to 0x10, then 'F' (0x46) minus 0x37 gives 0x0F,
                    // so the byte is 0x1F.
                    int i = 0;
                    int b = 0;
                    // One byte per pair of characters, so value is expected to hold an even count
                    // of hex digits.
                    byte[] buffer = new byte[value.Length / 2];
                    while (i < value.Length)
                    {
                        byte bval = 0;
                        if (0x30 <= (byte)value[i] && (byte)value[i] <= 0x39)
                        {
                            bval = (byte)value[i];
                            bval -= 0x30;
                        }
                        else if (0x61 <= (byte)value[i] && (byte)value[i] <= 0x66)
                        {
                            bval  = (byte)value[i];
                            bval -= 0x57;
                        }
                        else
                        {
                            bval = (byte)value[i] ;
                            bval -= 0x37;
                        }
                        bval <<= 4;
                        i++;
                        byte bval2 = 0;
                        if (0x30 <= (byte)value[i] && (byte)value[i] <= 0x39)
                        {
                            bval2 = (byte)value[i];
                            bval2 -= 0x30;
                        }
                        else if (0x61 <= (byte)value[i] && (byte)value[i] <= 0x66)
                        {
                            bval2 = (byte)value[i];
                            bval2 -=  0x57;
                        }
                        else
                        {
                            bval2 = (byte)value[i];
                            bval2 -= 0x37;
                        }
                        buffer[b] = (byte)(bval + bval2);
                        i++;
                        b++;
                    }
                    k.SetValue(name, buffer, valueKind);
                    break;
                case RegistryValueKind.DWord:
                    // NumberStyles.Any with the invariant culture accepts signs, thousands
                    // separators and decimal points but not a hex prefix; out-of-range input
                    // throws OverflowException.
                    UInt32 newVal = UInt32.Parse(value, System.Globalization.NumberStyles.Any , System.Globalization.CultureInfo.InvariantCulture);
                    k.SetValue(name, newVal, valueKind);
                    break;
                case RegistryValueKind.QWord:
                    UInt64 newVal2 = UInt64.Parse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    k.SetValue(name, newVal2, valueKind);
                    break;
                default :
                    // String and other kinds store the text as given, keeping the value's kind.
                    k.SetValue(name, value, valueKind);
                    break;
            }


        }
        public RegistryKey GetRegistryKey(string path, bool writable)
        {
            // The path is split at its first backslash, so "HKCU\Software\App" opens
            // "Software\App" under CurrentUser. A path without a backslash makes IndexOf return
            // -1, and Substring then throws.
            string rootPath = path.Substring(0, path.IndexOf("\\"));
            string restPath = path.Substring(path.IndexOf("\\") + 1);
            RegistryKey retK = null;
            switch (rootPath)
            {
                case "HKLM":
                    retK = Registry.LocalMachine;
                    break;
                case "HKEY_LOCAL_MACHINE":
                    retK = Registry.LocalMachine;
                    break;
                case "HKCU":
                    retK = Registry.CurrentUser;
                    break;
                case "HKEY_CURRENT_USER":
                    retK = Registry.CurrentUser;
                    break;
                case "HKCR":
                    retK = Registry.ClassesRoot;
                    break;
                case "HKEY_CLASSES_ROOT":
                    retK = Registry.ClassesRoot;
                    break;
                default:
                    // Any other hive name yields null rather than a key.
                    return null;
            }
            // OpenSubKey returns null when the subkey does not exist.
            return retK.OpenSubKey(restPath, writable);
        }

        public void RiseWidgetDropped(string name, string x, string y)
        {
            // Args are built only when a handler is subscribed.
            if (WidgetDropped != null)
            {
                WidgetEventArgs arg = new WidgetEventArgs(name, x, y);
                WidgetDropped(this, arg);
            }
        }
        public void RiseWidgetMoved(string name, string x, string y)
        {
            if (WidgetMoved != null)
            {
                WidgetEventArgs arg = new WidgetEventArgs(name, x, y);
                WidgetMoved(this, arg);
            }
        }
        public void RiseWidgetClosed(string name)
        {
            if (WidgetClosed != null)
            {
                // A close has no position, so both coordinates are zero.
                WidgetEventArgs arg = new WidgetEventArgs(name, 0f, 0f);
                WidgetClosed(this, arg);
            }
        }
        public bool IsOpen(string uniqueID)
        {
            return _Control.CurrentLayout.Contains(uniqueID + "W");
        }
        /// <summary>
        /// Each provider from Load is initialized once, because the list is cleared afterwards.
        /// Providers registered directly through Register are never initialized here.
        /// </summary>
        public void Initialize()
        {
            foreach (ICommandProvider provider in AllProviders)
            {
                provider.Initialize();
            }
            AllProviders.Clear();
        }

        /// <summary>
        /// The stored coordinates are parsed with the invariant culture, in which DropWidget writes
        /// them.
        /// </summary>
        public bool CurrentCoords(string uniqueID, out float x, out float y)
        {
            if (!_Control.CurrentLayout.Contains(uniqueID + "W"))
            {
                // An absent widget yields zero coordinates and false.
                x = y = 0;
                return false;            
            }
            WidgetLayout layout = _Control.CurrentLayout.Get(uniqueID + "W");
            x = float.Parse(layout.X, System.Globalization.CultureInfo.InvariantCulture);
            y = float.Parse(layout.Y, System.Globalization.CultureInfo.InvariantCulture);

            return true;
        }

        public void SetWaiting(bool waiting)
        {
            // Sets Cursor.Current, which only changes the cursor shown by the current application.
            if (waiting)
            {
                Cursor.Current = Cursors.WaitCursor;
            }
            else
            {
                Cursor.Current = Cursors.Default;
                
            }
        }
    }
}
