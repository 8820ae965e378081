/*
 * Hosts a Flash movie in a WinForms user control and connects it to the rest of the program
 * through FSCommand events. When the control gets a parent, it finds the application directory,
 * loads the landscape and portrait layouts of the saved layout set, and starts the movie. The
 * movie's first INIT_APP command builds the CommandsContainer, reads settings.xml and widgets.xml,
 * and pushes the chosen layout back to the movie. Later commands that change layout state run
 * under SysCallSyncRoot and arm a one-shot save timer. Other commands go to DoCommand, either
 * inline or through FEThreadPool when the Multithreaded setting is on.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using System.ComponentModel;

using Microsoft.Win32;

using AxShockwaveFlashObjects;

using BelteNo.Config;
using src.com.dalvabex.utils;

namespace BelteNo {
	public class BelteNoControl : System.Windows.Forms.UserControl {
		private AxShockwaveFlashObjects.AxShockwaveFlash FlashHost;
		/// <summary>
		/// Static, so every instance shares the same directory. It is set in ParentChanged and is
		/// the base for every file the control reads or writes.
		/// </summary>
		public static string path;
		/// <summary>
		/// True when the control is wider than it is tall. True selects Layouts[0] and false
		/// selects Layouts[1], both at INIT_APP and on every resize.
		/// </summary>
		private bool Landscape;
		/// <summary>
		/// Set once INIT_APP has been handled. Until then OnResize only swaps CurrentLayout and
		/// does not push anything to the movie.
		/// </summary>
		private bool AppInitialized;
		private bool WidgetsLocked;
		private bool Multithreaded;
		

		/// <summary>
		/// Always one of the two Layouts entries, never a separate copy, so saving Layouts also
		/// saves edits made through CurrentLayout.
		/// </summary>
		public WidgetsLayout CurrentLayout;
		private CommandsContainer CommandsContainer;
		private Vibrator Vibrator;

		/// <summary>
		/// Created with an infinite due time, so it starts stopped. Each layout edit re-arms it to
		/// 20000 ms, so a burst of edits leads to one save 20 seconds after the last edit.
		/// </summary>
		private System.Threading.Timer saveTimer;

		PowerNotifications pn;
		
		public event EventHandler Initialized;	

		/// <summary>
		/// Uses int.Parse, so a set string that is not a number throws FormatException.
		/// </summary>
		public int CurrentLayoutSet {
			get {
				return int.Parse(CurrentLayout.set);
			}
		}
		
		public CommandsContainer FSCommandsContainer {
			get {
				return CommandsContainer;
			}
		}

		public bool ApplicationInitialized {
			get {
				return AppInitialized;
			}
		}

		private int HapticTimeout = 30;
		/// <summary>
		/// Index 0 is the landscape layout and index 1 the portrait layout. Each name is the set
		/// prefix followed by the index digit, which is how ParentChanged builds the two file
		/// names.
		/// </summary>
		private WidgetsLayout[] Layouts = new WidgetsLayout[2]{new WidgetsLayout("l[0]0"), new WidgetsLayout("l[0]1")};

		/// <summary>
		/// Shared by FlashHost_FSCommand and PreserveLayouts. The timer runs PreserveLayouts on a
		/// thread-pool thread, so the lock keeps saves from interleaving with layout edits.
		/// </summary>
		public object SysCallSyncRoot = new Object();

		private bool BarHideStatus = true;

		/// <summary>
		/// The PowerNotifications handler is not attached here; INIT_APP attaches it, because
		/// pn_PowerOn uses CommandsContainer, which only exists after INIT_APP.
		/// </summary>
		public BelteNoControl() {
			saveTimer = new System.Threading.Timer(new TimerCallback(PreserveLayouts), null, Timeout.Infinite, Timeout.Infinite);
			InitializeComponent();
			pn = new PowerNotifications();
		}

		

		private void pn_PowerOn(object sender, EventArgs e) {
			CommandsContainer.RaiseEvent("PowerOn", "");
		}

		/// <summary>
		/// The value is stored in the movie, not in this control. The getter parses the movie
		/// variable with int.Parse, and the setter writes the value and then calls frame 7 of
		/// _level0.
		/// </summary>
		public int ButtonMargin {
			get {
				return int.Parse(FlashHost.GetVariable("_root.BelteNoAPI.DownMargin"));
			}
			set {
				FlashHost.SetVariable("_root.BelteNoAPI.DownMargin", value.ToString());
				FlashHost.TCallFrame("_level0/", 7);
			}
		}

		/// <summary>
		/// Read from settings.xml. At INIT_APP it is added to the margin only when it is non-zero.
		/// </summary>
		private int _BarButtonMarginIncrease = 0;
		private bool _BarButtonForce;

		/// <summary>
		/// A null parent means the control was removed, so nothing is done. A parent that
		/// implements IFormMarker uses the assembly's directory. Any other parent reads AppPath
		/// from the registry and, if that is empty, falls back to the assembly directory and shows
		/// a warning.
		/// </summary>
		private void BelteNoControl_ParentChanged(object sender, EventArgs e) {
			if (Parent == null) {
				return;
			}
			if (Parent is IFormMarker) {
				path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
			}
			else {
				path = (Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\BelteNo", "AppPath", "") ?? "").ToString();
				if (path == "") {
					path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
					MessageBox.Show("Could not find registry setting HKEY_LOCAL_MACHINE\\Software\\BelteNo the application will not run ok as a Today Plugin");
				}
			}
			ConfigProvider.AppPath = path;
			
			Vibrator = new Vibrator();

			string curlayout = MainConfigProvider.GetConfig("CurrentLayout");
			// Example: a saved value "l[3]" has length 4, so Substring(2, 1) gives set "3". The
			// layouts l[3]0.xml and l[3]1.xml are used only if both files exist; otherwise the
			// default names stay.
			if (curlayout != "" && File.Exists(path + "\\layouts\\" + curlayout + "0.xml") && File.Exists(path + "\\layouts\\" + curlayout + "1.xml")) {
				Layouts[0].Name = curlayout + "0";
				Layouts[1].Name = curlayout + "1";
				Layouts[0].set = Layouts[1].set = curlayout.Substring(2, curlayout.Length - 3);
			}
			
			// Both layouts load whether or not the saved set was found.
			Layouts[0].Load(path);
			Layouts[1].Load(path);

			


			FlashHost.Width = Width;
			FlashHost.Height = Height;

			// The handler is attached before Movie is assigned, so commands sent as soon as the
			// movie starts, such as INIT_APP, are received.
			FlashHost.FSCommand += new AxShockwaveFlashObjects._IShockwaveFlashEvents_FSCommandEventHandler(FlashHost_FSCommand);
			FlashHost.Movie = "file://" + path + "\\main.swf";
			FlashHost.Menu = false;
			
		}


		private void FlashHost_FSCommand(object sender, AxShockwaveFlashObjects._IShockwaveFlashEvents_FSCommandEvent e) {
			// Requests starting with '@' take their type from the first character of args: 'a'
			// gives 0, which means vibrate, and other letters do nothing. These requests skip
			// SysCallSyncRoot.
			if (e.command[0] == '@') {
				int reqtype = e.args[0] - 'a';
				switch (reqtype) {
					case 0: //vibrate
						if (HapticTimeout != 0 && Vibrator != null) {
							Vibrator.Start(HapticTimeout);
					                }
						break;
				}
				return;
			}
			// Runs only while AppInitialized is false; after that, a repeated INIT_APP falls
			// through to the default case below. LoadSettings must run before the layout is
			// chosen, because WidgetsLocked and BarHideStatus come from settings.xml.
			if (!AppInitialized && e.command == "INIT_APP") {
				FlashHost.SetVariable("_level0.BasePath", path + "\\");
				CommandsContainer = new CommandsContainer(FlashHost, path, this);
				CommandsContainer.Load(path + "\\cmd_providers.xml", path + "\\providers");


				LoadSettings();
				LoadWidgets();

				
				Landscape = Width > Height;
				CurrentLayout = Layouts[Landscape? 0 : 1];
				
				// When widgets are locked, the current layout must hold a LOCKW entry, so one is
				// added if it is missing.
				if (WidgetsLocked && !CurrentLayout.Contains("LOCKW")) {
					CurrentLayout.Changed("LOCKW", "70", "10");
				}

				FlashHost.SetVariable("_level0.BarHideStatus", BarHideStatus? "V" : "H");
				
				FlashHost.SetVariable("_level0.WidgetsLayout", CurrentLayout.GenerateApply());
				
				FlashHost.TCallFrame("_level0/", 2);
				
				// The container is initialized only after the layout has been pushed to the movie,
				// and AppInitialized is set after that.
				CommandsContainer.Initialize();
				AppInitialized = true;

				pn.PowerOn += new EventHandler(pn_PowerOn);

				// Example: a movie margin of 10 with an increase of 5 is written back as 15.
				int margin = ButtonMargin;
				if (_BarButtonMarginIncrease != 0) {
				  ButtonMargin = margin + _BarButtonMarginIncrease;
				}
				
				// Raised last, once the layout, container and margin are all in place.
				if (Initialized != null)
					Initialized(this, EventArgs.Empty);
				return;
			}

			string[] parray = null;
			lock (SysCallSyncRoot) {
				switch (e.command) {
				case "BAR_STATUS":
					BarHideStatus = e.args == "V";
					MainConfigProvider.SetConfig("BarHideStatus", e.args == "V"? "true" : "false");
					break;
				case "WIDGETS_LOCK":
					WidgetsLocked = e.args == "T";
					MainConfigProvider.SetConfig("WidgetsLocked", e.args == "T"? "true" : "false");
					break;
				// Args are "id,x,y". The layout keeps the full id, but the container gets the id
				// without its last character, so "clock1,40,60" is reported as "clock", 40, 60.
				case "WDROP":
					parray = e.args.Split(',');
					CurrentLayout.Changed(parray[0], parray[1], parray[2]);
					CommandsContainer.RiseWidgetDropped(parray[0].Substring(0, parray[0].Length - 1), parray[1], parray[2]);
					saveTimer.Change(20000, Timeout.Infinite);
					break;
				case "WMOVED":
					parray = e.args.Split(',');
					CurrentLayout.Changed(parray[0], parray[1], parray[2]);
					CommandsContainer.RiseWidgetMoved(parray[0].Substring(0, parray[0].Length - 1), parray[1], parray[2]);
					saveTimer.Change(20000, Timeout.Infinite);
					break;
				// Args are just the id, and the id is trimmed the same way before the container is
				// told.
				case "WREMOVE":
					CurrentLayout.Remove(e.args);
					CommandsContainer.RiseWidgetClosed(e.args.Substring(0, e.args.Length - 1));
					saveTimer.Change(20000, Timeout.Infinite);
					break;
				case "FULLSCREEN":
					if (Parent is IFormMarker) {
						FullScreen.StartFullScreen((Form)Parent);
					}
					break;
				case "EXIT_FULLSCREEN":
					if (Parent is IFormMarker) {
						FullScreen.StopFullScreen((Form)Parent);
					}
					break;
				// Does not arm the save timer; the new background is saved with the next preserve.
				case "BGCHANGED":
					CurrentLayout.BackgroundFile = e.args;
					break;
				case "SWITCH_LAYOUTS_SET":
					// Choosing the set that is already active only shows a message and changes
					// nothing.
					if (e.args == CurrentLayout.set) {
						MessageBox.Show("Same " + e.args);
						break;
					}
					
					// The pending save is cancelled, and both layouts are preserved while Name
					// still holds the old set's names, before they are renamed.
					saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
					
					Layouts[0].Preserve(path);
					Layouts[1].Preserve(path);

					WidgetLayout locklayout = null;
					// The KLAYOUTW position is taken from the old layout so it can be carried into
					// the new set.
					if (CurrentLayout.Contains("KLAYOUTW")) {
						locklayout = CurrentLayout.Get("KLAYOUTW");
					}

					Layouts[0].Name = "l[" + e.args + "]0";
					Layouts[1].Name = "l[" + e.args + "]1";

					Layouts[0].Load(path);
					Layouts[0].set = e.args;

					Layouts[1].Load(path);
					Layouts[1].set = e.args;

					CurrentLayout = Layouts[Landscape? 0 : 1];

					MainConfigProvider.SetConfig("CurrentLayout", "l[" + e.args + "]");
				
				

					if (WidgetsLocked && !CurrentLayout.Contains("LOCKW")) {
						CurrentLayout.Changed("LOCKW", "70", "10");
					}
					// If the new layout has no KLAYOUTW, it gets the old position, or 0,0 when the
					// old layout had none either.
					if (!CurrentLayout.Contains("KLAYOUTW")) {
						if (locklayout == null)
							CurrentLayout.Changed("KLAYOUTW", "0", "0");
						else
							CurrentLayout.Changed("KLAYOUTW", locklayout.X, locklayout.Y);
					}
					
				

					FlashHost.SetVariable("_level0.WidgetsLayout", CurrentLayout.GenerateApply());

					FlashHost.TCallFrame("_level0/", 2);

					// The container is told the new set only after the movie has received the new
					// layout.
					CommandsContainer.RaiseEvent("LayoutChanged", CurrentLayout.set);
					break;
				default:
					// The lock is held while the command is queued; in single-threaded mode it is
					// held for the whole DoCommand run. doCallback is created once and reused.
					if (Multithreaded) {
				          if (doCallback == null) {
				          	doCallback = new WaitCallback(DoCommand);
				          }
						FEThreadPool.QueueUserWorkItem(doCallback, new CommandParams(e));
					}
					else {
						DoCommand(new CommandParams(e));
					}
					break;
				}
			}
		}

	      WaitCallback doCallback;
	      
		/// <summary>
		/// Copies command and args out of the event, so a queued work item holds only plain
		/// strings.
		/// </summary>
		public class CommandParams {
			public String command;
			public String args;

			public CommandParams(_IShockwaveFlashEvents_FSCommandEvent e) {
				command = e.command;
				args = e.args;
			}
		}


		/// <summary>
		/// May run on the UI thread or on a pool thread. Most results go back to the movie by
		/// setting the variable named in args. Any exception is shown together with the command and
		/// its args.
		/// </summary>
		public void DoCommand(object o) {
			CommandParams pars = (CommandParams)o;
			try {
				string[] parray = null;
				string args = null;
				string[] sarray = null;
				
				switch (pars.command) {
				case "LAUNCH":
					// Splits only at the first comma, so "app.exe,-a,b" runs "app.exe" with
					// arguments "-a,b".
					int pos = pars.args.IndexOf(',');
					if (pos == -1) {
						ProcessStarter.Execute(pars.args, "");
					}
					else {
						parray = new string[2] {pars.args.Substring(0, pos), pars.args.Substring(pos + 1)};
						ProcessStarter.Execute(parray[0], parray[1]);
					}
					break;
				case "FILELIST":
					// Args are "dir,var[,pattern1|pattern2]". Files for each pattern are appended
					// in pattern order, so a file that matches two patterns is listed twice.
					// Without a pattern, all files are listed.
					parray = pars.args.Split(',');
					if (parray.Length == 3) {
						string[] patterns = parray[2].Split('|');
						
						args = "";

						foreach (string pattern in patterns) {
							sarray = Directory.GetFiles(parray[0], pattern);
							if (sarray != null) {
								foreach (string f in sarray) {
									args += (args == ""? "" : ",") + f;
								}
							}
						}
					}
					else {
						sarray = Directory.GetFiles(parray[0]);
						args = "";
						if (sarray != null) {
							foreach (string f in sarray) {
								args += (args == ""? "" : ",") + f;
							}
						}
					}
					FlashHost.SetVariable(parray[1], args);
					break;
				case "DIRLIST":
					// Same as FILELIST but for directories, with a single optional pattern.
					parray = pars.args.Split(',');
					if (parray.Length == 3) {
						sarray = Directory.GetDirectories(parray[0], parray[2]);
					}
					else {
						sarray = Directory.GetDirectories(parray[0]);
					}
					args = "";
					if (sarray != null) {
						foreach (string f in sarray) {
							args += (args == ""? "" : ",") + f;
						}
					}
					FlashHost.SetVariable(parray[1], args);
					break;
				case "READ_REG":
					// Args are "key,value,var". A missing key or a missing value both give the
					// movie an empty string.
					parray = pars.args.Split(',');
						RegistryKey rkey = CommandsContainer.GetRegistryKey(parray[0], false);
						if (rkey != null) {
							object o2 = rkey.GetValue(parray[1], "");
							FlashHost.SetVariable(parray[2], o2.ToString());
						}
						else {
							FlashHost.SetVariable(parray[2], "");
						}
					break;
				case "WRITE_REG_VAR":
					// The value to write is read from the movie variable named by the third field.
					// A missing variable or key writes nothing.
					parray = pars.args.Split(',');
					args = FlashHost.GetVariable(parray[2]);
					RegistryKey rkey2 = CommandsContainer.GetRegistryKey(parray[0], true);
					if (args != null && rkey2 != null) {
						CommandsContainer.SetRegistryValue(rkey2, parray[1], args);
					}
					break;
				case "WRITE_REG":
					// The third comma field is the literal value, so anything after a further
					// comma is dropped.
					parray = pars.args.Split(',');
					args = parray[2];
					RegistryKey rkey3 = CommandsContainer.GetRegistryKey(parray[0], true);
					if (args != null && rkey3 != null) {
						CommandsContainer.SetRegistryValue(rkey3, parray[1], args);
					}
					break;
				case "SAVE_CONFIG":
					// The first two fields are section and key, and the rest is the value, commas
					// included. For "a,b,c,d" the value is "c,d". For "a,b", 1 + 1 equals 3 - 1,
					// so the value is "".
					parray = new string[3];
					parray[0] = pars.args.Substring(0, pars.args.IndexOf(","));
					parray[1] = pars.args.Substring(parray[0].Length + 1).Split(',')[0];
					if (parray[1].Length + parray[0].Length == pars.args.Length - 1) { //ostatni
						parray[2] = "";
					}
					else {
						parray[2] = pars.args.Substring(parray[1].Length + parray[0].Length + 2);
					}
					ConfigProvider.SaveConfig(parray[0], parray[1], parray[2]);
					break;
				case "REMOVE_CONFIG":
					parray = pars.args.Split(',');
					ConfigProvider.RemoveConfig(parray[0], parray[1]);
					break;
				case "LOAD_CONFIG":
					string val = null;
					parray = pars.args.Split(',');
					
					val = ConfigProvider.GetConfig(parray[0], parray[1]);
						
					// A missing config entry is returned to the movie as "".
					if (val != null) {
						FlashHost.SetVariable(parray[2], val);
					}
					else {
						FlashHost.SetVariable(parray[2], "");
					}
					break;
				case "LOAD_CONFIGM":
					string val2 = null;
					string argaddit;
					parray = pars.args.Split(',');
					// Keys are separated by '|', and the values are joined with '|', with missing
					// ones left empty. For "s,k1|k2,var" where k2 is missing, the result is "v1|".
					// The first += works on null because string concatenation treats null as
					// empty.
					string[] values = parray[1].Split('|');
					foreach (string v in values) {
						argaddit = ConfigProvider.GetConfig(parray[0],v);
							if (argaddit == null) {
								argaddit = "";
							}
						if (val2 != null) {
							val2 = val2 + '|' + argaddit;
						}
						else {
							val2 += argaddit;
						}
					}

					if (val2 != null) {
						FlashHost.SetVariable(parray[2], val2);
					}
					else {
						FlashHost.SetVariable(parray[2], "");
					}
					
					break;
				case "BROWSE_FILES":
					// Args are "startDir,pattern,var". An empty start directory uses the
					// application path, and an empty pattern leaves the selector's default.
					// Closing without a choice returns "".
					parray = pars.args.Split(',');
					FileSelector fs = new FileSelector();
					if (parray[0] != "") {
						fs.StartPath = parray[0];
					}
					else {
						fs.StartPath = path;
					}
					if (parray[1] != "") {
						fs.Pattern = parray[1];
					}
					fs.ShowDialog();
					if (fs.SelectedFile != null)
						FlashHost.SetVariable(parray[2], fs.SelectedFile);
					else
						FlashHost.SetVariable(parray[2], "");
					fs.Dispose();
					fs = null;
					break;
			  	case "TEXT_INPUT":
					// Args are "prompt,var". On any error the variable is cleared and the message
					// shown, and the dialog is always disposed.
					parray = pars.args.Split(',');
					  TextInput ti = null;
					  try {
						  ti = new TextInput();
						  string r = ti.ShowInput(parray[0]);
						  FlashHost.SetVariable(parray[1], r);
					  }
					  catch (Exception e) {
						FlashHost.SetVariable(parray[1], "");
						MessageBox.Show(e.Message);
					  }
					  finally {
					  	if (ti != null)
						    ti.Dispose();
					  }
				    break;
			      case "LIST_INPUT":
				      parray = pars.args.Split(',');
	
					  ListInput li = null;
					 try {
						  li = new ListInput();
						  string selval = null;
						  // When the fifth field is "true", the second field is read as
						  // "section|key" and the preselected value comes from config; otherwise
						  // the second field is the value itself.
						  if (parray.Length >= 5 && parray[4].ToLower() == "true") {
							  string[] configkv = parray[1].Split('|');
							  selval = ConfigProvider.GetConfig(configkv[0], configkv[1]);
						  }
						  else {
							  selval = parray[1];
						  }
						  string r = li.ShowInput(parray[0], selval, parray[3].ToLower() == "true");
						  FlashHost.SetVariable(parray[2], r);
					  }
					  catch (Exception e) {
						  FlashHost.SetVariable(parray[2], "");
						
						MessageBox.Show(e.Message);
					  }
					  finally {
					  	if (li != null)
							li.Dispose();
					  }
				      break;
				default:
					// Any command not handled above is passed to the container's command
					// providers.
					CommandsContainer.HandleCommand(pars.command, pars.args);
					break;
				}
			}
			catch (Exception e) {
				MessageBox.Show("FSCOMMAND: " + pars.command + "(" + pars.args + ")" + e.Message);
			}
		}

		/// <summary>
		/// Timer callback. It takes the same lock as FSCommand handling, so it never saves a layout
		/// in the middle of an edit.
		/// </summary>
		public void PreserveLayouts(object o) {
			lock (SysCallSyncRoot) {
				Layouts[0].Preserve(path);
				Layouts[1].Preserve(path);
			}
		}
		
		/// <summary>
		/// Saves both layouts without taking the lock.
		/// </summary>
		public void SaveOnClose() {
			Layouts[0].Preserve(path);
			Layouts[1].Preserve(path);
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			// CurrentLayout is reselected on every resize, even before INIT_APP. The movie only
			// gets the layout again when the app is initialized and the orientation has actually
			// flipped.
			bool wasLandscape = Landscape;
			Landscape = Width > Height;
			CurrentLayout = Layouts[Landscape? 0 : 1];

			FlashHost.Width = Width;
			FlashHost.Height = Height;
			
			if (AppInitialized && Landscape != wasLandscape) {
				// A pending save is cancelled when the orientation flips.
				saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
				string newapply = CurrentLayout.GenerateApply();
				FlashHost.SetVariable("_level0.WidgetsLayout", newapply);
				
				FlashHost.TCallFrame("_level0/", 2);
				// Unlike INIT_APP, this asks the container to drop the LOCK widget instead of
				// editing the layout directly.
				if (WidgetsLocked && !CurrentLayout.Contains("LOCKW")) {
					CommandsContainer.DropWidget("LOCK", 70, 10);
				}
			}
		}
		
		/// <summary>
		/// Reads every Set element that has Name and Value attributes; an element missing either
		/// shows a message and is skipped. Any exception, such as a missing file or a bad integer,
		/// shows one message and stops reading, but settings applied before it stay in effect.
		/// </summary>
		private void LoadSettings() {
			XmlTextReader reader = null;
			try {
				reader = new XmlTextReader(path + "\\settings.xml");
				// A null resolver stops the reader from resolving any external resource that
				// settings.xml refers to.
				reader.XmlResolver = null;
				while (reader.Read()) {
					if (!reader.EOF) {
						if (reader.Name == "Set" && reader.NodeType == XmlNodeType.Element) {
							if (!reader.MoveToAttribute("Name")) {
								MessageBox.Show("Missing Name on Settings. Line:" + reader.LineNumber);
								continue;
							}
							
							string name = reader.Value;
							if (!reader.MoveToAttribute("Value")) {
								MessageBox.Show("Missing Value on Settings. Line:" + reader.LineNumber);
								continue;
							}
							switch (name) {
					case "Multithreaded":
						Multithreaded = reader.Value.ToLower() == "true";
						break;
					case "BarHideStatus":
						BarHideStatus = reader.Value.ToLower() == "true";
						break;
								case "Quality":
									FlashHost.Quality = reader.Value;
									break;
							    	case "WidgetsLocked":
								      WidgetsLocked = reader.Value.ToLower() == "true";
								      if (WidgetsLocked) {
								      		FlashHost.SetVariable("_level0.BelteNoAPI.WidgetsLocked", "true");
								      		FlashHost.TCallFrame("_level0/", 6);
								      }
								      break;
							    case "AutoScalingWidgetPercent":
					              		FlashHost.SetVariable("_level0.AutoScalingWidgetPercent", reader.Value);
								      break;
							    case "AutoScalingIconBarPercent":
				              			FlashHost.SetVariable("_level0.AutoScalingIconBarPercent", reader.Value);
								      break;
							    case "ForceScaling":
								      if (reader.Value.ToLower() == "true") {
								      	FlashHost.SetVariable("_level0.BelteNoAPI.ForceScaling", "true");
					              	}
					              	else {
					              		FlashHost.SetVariable("_level0.BelteNoAPI.ForceScaling", "false");
					              	}
								      break;
							    case "BgAutoScaling":
					              		FlashHost.SetVariable("_level0.BgAutoScaling", reader.Value.ToLower() == "false"? "F":"T");
								      break;
							    case "HapticTimeout":
								      HapticTimeout = int.Parse(reader.Value);
								      break;
							    case "BarButtonMarginIncrease":
								      _BarButtonMarginIncrease = int.Parse(reader.Value);
								      break;
							    case "BarButtonForce":
								      _BarButtonForce = reader.Value.ToLower() == "true";
								      break;
								  case "QualityOnDrag":
								  	// An empty value turns quality switching during drag off.
								  	if (reader.Value == "") {
									  FlashHost.SetVariable("_level0.ChangeQualityOnDrag", "F");
								  	}
								  	else {
								  		FlashHost.SetVariable("_level0.ChangeQualityOnDrag", "T");
								  		FlashHost.SetVariable("_level0.QualityOnDrag", reader.Value);
								  	}
								  	break;
							}
						}
					}
				}
			}
			catch {
				MessageBox.Show("Error reading settings.xml");
			}
			finally {
				if (reader != null) {
					reader.Close();
				}
			}
		}

		/// <summary>
		/// Each enabled Widget element (no Disabled attribute, or Disabled equal to "false" in any
		/// case) is sent to the movie as one semicolon-separated string in LoadingWidget, followed
		/// by a call to frame 1. The variable must be set before each frame call, because every
		/// widget reuses it.
		/// </summary>
		private void LoadWidgets() {
			int i = 0;
			string v = null;
			XmlTextReader reader = null;
			try {
				reader = new XmlTextReader(path + "\\widgets.xml");
				reader.XmlResolver = null;
				while (reader.Read()) {
					if (!reader.EOF) {
						if (reader.Name == "Widget" && reader.NodeType == XmlNodeType.Element) {
							if (!reader.MoveToAttribute("Disabled") || reader.Value.ToLower() == "false") {
								i++;
								
								if (!reader.MoveToAttribute("Icon")) {
									MessageBox.Show("Missing Icon specification. Line:" + reader.LineNumber);
									continue;
								}
								
								v = reader.Value;
								if (!reader.MoveToAttribute("Widget")) {
									MessageBox.Show("Missing Widget specification. Line:" + reader.LineNumber);
									continue;
								}
								
								v = v + ";" + reader.Value;
								if (!reader.MoveToAttribute("UniqueID")) {
									MessageBox.Show("Missing UniqueID. Line:" + reader.LineNumber);
									continue;
								}
								
								v = v + ";" + reader.Value;
								if (!reader.MoveToAttribute("Width")) {
									MessageBox.Show("Missing Width specification. Line:" + reader.LineNumber);
									continue;
								}

								v = v + ";" + reader.Value;
								if (!reader.MoveToAttribute("Height")) {
									MessageBox.Show("Missing Height specification. Line:" + reader.LineNumber);
									continue;
								}
								
							        v = v + ";" + reader.Value;
							        if (!reader.MoveToAttribute("IconTop")) {
								        MessageBox.Show("Missing IconTop specification. Line:" + reader.LineNumber);
								        continue;
							        }
							        
							        v = v + ";" + reader.Value;
							        if (!reader.MoveToAttribute("IconLeft")) {
								        MessageBox.Show("Missing IconLeft specification. Line:" + reader.LineNumber);
								        continue;
							        }
							        
							        // Fields run
							        // Icon;Widget;UniqueID;Width;Height;IconTop;IconLeft;DragBoundBox;DisableAutoScaling.
							        // Optional fields are left empty but keep their separators, so
							        // positions stay fixed.
							        v = v + ";" + reader.Value + ";";
							        if (reader.MoveToAttribute("DragBoundBox")) {
								          v += reader.Value;
								       }
							        v += ";";
							        if (reader.MoveToAttribute("DisableAutoScaling")) {
								          v += reader.Value;
								        }
								// Template is lower-cased and appended only when present, so the
								// string has 9 fields or 10.
								if (reader.MoveToAttribute("Template")) {
									v = v + ";" + reader.Value.ToLower();
								}
								FlashHost.SetVariable("_level0.LoadingWidget", v);
								FlashHost.TCallFrame("_level0/", 1);
								v = null;
							}
						}
					}
				}
			}
			catch {
				MessageBox.Show("Error reading widgets.xml");
			}
			finally {
				if (reader != null) {
					reader.Close();
				}
			}
		}

		public void Pause() {
				if (FlashHost.playing)
					FlashHost.StopPlay();
		}

		public void Play() {
				FlashHost.Play();
		}

		/// <summary>
		/// Layouts are saved only when CommandsContainer exists, that is, after INIT_APP. The timer
		/// is disposed before this save runs, and Layouts is cleared afterwards.
		/// </summary>
		protected override void Dispose(bool disposing) {
			FEThreadPool.Dispose();
			if (pn != null) {
				pn.Dispose();
				pn = null;
			}
			if (saveTimer != null) {
				saveTimer.Dispose();
				saveTimer = null;
			}
			if (Vibrator != null) {
				Vibrator.Dispose();
				Vibrator = null;
			}
			if (CommandsContainer != null) {
				CommandsContainer.Dispose();
				CommandsContainer = null;
			
				SaveOnClose();

				CurrentLayout = null;
				Layouts[0] = null;
				Layouts[1] = null;
				Layouts = null;
			}

			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Kod generowany przez Projektanta formularzy

		private IContainer components;

		private void InitializeComponent() {
			this.FlashHost = new AxShockwaveFlashObjects.AxShockwaveFlash();
			this.SuspendLayout();

			this.FlashHost.Location = new System.Drawing.Point(0, 0);
			this.FlashHost.Name = "FlashHost";
			this.FlashHost.Size = new System.Drawing.Size(204, 98);
			this.FlashHost.TabIndex = 1;
			this.FlashHost.Text = "axShockwaveFlash1";
			// 
			// BelteNoControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.Controls.Add(this.FlashHost);
			this.Name = "BelteNoControl";
			this.Size = new System.Drawing.Size(205, 243);
			this.ParentChanged += new System.EventHandler(this.BelteNoControl_ParentChanged);

			this.ResumeLayout(false);
		}

		

		#endregion
	}
}
