/*
 * Runs string commands from a host container and answers by writing named host variables or
 * raising named container events. DoFSCommand switches on the command name and splits the argument
 * string on ',', '|' or ';'. The resulting fields feed contact, Outlook, radio, registry,
 * system-state, image and SMS handling, and most results go into a variable whose name arrives in
 * the arguments. Initialize creates the interceptor, monitors, radio manager and Outlook notifier
 * that later commands use, and Dispose unhooks and releases them. Status and registry
 * subscriptions are reference-counted in two dictionaries and turned into container events by the
 * change handlers, while incoming SMS are buffered in the sms fields until RiseEvent reports them.
 */
using System;
using System.Collections.Generic;

using BelteNo.Plugins.Interfaces;

using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsMobile.PocketOutlook;
using Microsoft.WindowsMobile.PocketOutlook.MessageInterception;


namespace FECommandProvider
{
	/// <summary>
	/// Every write to a host variable is wrapped in lock on _Container.SynchRoot, and each
	/// subscription dictionary is locked on itself while it is read or changed.
	/// </summary>
	public class FECommandProvider : ICommandProvider
	{
		/// <summary>
		/// Created once in the constructor and kept in fields so Dispose can detach them with -=
		/// and then null them.
		/// </summary>
		ChangeEventHandler StateChangedHandler;
		ChangeEventHandler RegStateChangedHandler;
        MessageInterceptorEventHandler MessageReceivedHandler;
		/// <summary>
		/// Pending SMS summary. An empty smsSender means nothing is buffered; otherwise it holds a
		/// sender name or the "New Messages " marker, with the date and body of the newest message.
		/// </summary>
		string smsSender = "";
		string smsDate = "";
		string smsText = "";
		/// <summary>
		/// Whether SMS notifications are on; persisted as SMSINFO_Show in common.xml, and while
		/// false incoming messages are ignored.
		/// </summary>
		bool smsShow = false;
		/// <summary>
		/// Widget position used when DropWidget has to place a new SMSINFO widget; overwritten from
		/// SMSINFO_LastPos in Initialize when one is stored.
		/// </summary>
		float KSMSInfoX = 100;
		float KSMSInfoY = 100;
		/// <summary>
		/// Number of messages in the pending summary; 0 when nothing is buffered.
		/// </summary>
		int count = 0;
		/// <summary>
		/// Status subscriptions keyed by property; each entry holds its SystemState and how many
		/// subscribe requests are outstanding.
		/// </summary>
		Dictionary<SystemProperty, SuscribedEvent> Events = new Dictionary<SystemProperty, SuscribedEvent>();
		/// <summary>
		/// Registry subscriptions keyed by the hash code of "key-&gt;value"; that same number, plus
		/// "Changed", is the event name the host listens for.
		/// </summary>
		Dictionary<int, SuscribedEvent> RegEvents = new Dictionary<int, SuscribedEvent>();
		MessageInterceptor sms;
		SystemState smsState = null;
		BelteNo.RadioDeviceManager radioMan = null;
		ICommandsContainer _Container;
		BelteNo.RegistryMonitor rState;
		OutlookNotifier Outlook = null;

		/// <summary>
		/// Serializes radio device lookup and state changes between SET_RADIO_STATUS and
		/// GET_RADIO_STATUS.
		/// </summary>
		object RadioSyncRoot = new object();

		public FECommandProvider()
		{
			StateChangedHandler = new ChangeEventHandler(state_Changed);
			RegStateChangedHandler = new ChangeEventHandler(reg_state_Changed);
            MessageReceivedHandler = new MessageInterceptorEventHandler(sms_MessageReceived);
		}

		#region ICommandProvider Members

		/// <summary>
		/// Every field is null-checked and nulled after disposal, so a call before Initialize, or a
		/// second call, only walks and clears the dictionaries.
		/// </summary>
		public void Dispose()
		{
			if (sms != null)
			{
				sms.MessageReceived -= MessageReceivedHandler;
				sms.Dispose();
				sms = null;
			}

			if (Outlook != null)
			{
				Outlook.Dispose();
				Outlook = null;
			}

			if (smsState != null)
			{
				smsState.Dispose();
				smsState = null;
			}

			if (radioMan != null)
			{
				radioMan.Dispose();
				radioMan = null;
			}

			if (rState != null)
			{
				rState.Dispose();
				rState = null;
			}

			// Each subscription is disposed whatever its remaining subscriber count.
			foreach (SuscribedEvent@event in Events.Values)
			{
				@event.state.Changed -= StateChangedHandler;
				@event.Dispose();
			}

			Events.Clear();

			foreach (SuscribedEvent@event in RegEvents.Values)
			{
				@event.state.Changed -= RegStateChangedHandler;
				@event.Dispose();
			}


			StateChangedHandler = null;
			RegStateChangedHandler = null;
			RegEvents.Clear();
		}

		/// <summary>
		/// A new array is built on each call; the names must match the case labels in DoFSCommand
		/// exactly, since the string switch compares ordinally.
		/// </summary>
		public string[] Commands
		{
			get {return new string[] {"CONTACT_IMG","S2P_STATUS","S2P_COMMAND","DELETE_FILE","OPEN_CALL_LOG","POOM_EVENT_UNSUSC","POOM_EVENT_SUSC","EXTRACT_ICON","GET_URL",
                    "REG_EVENT_SUSCRIBE", "REG_EVENT_UNSUSCRIBE", "SET_REGION", "GET_REGION", "SET_SOUND_PROFILE", "GET_SOUND_PROFILE", "GET_SYS_VALUE", "SMSINFO_OPENED",
					"SMSINFO_MOVED", "SELECT_EXISTING_CONTACT", "OPEN_SMS", "CALL", "CONTACT_INFO", "COMPOSE_CONTACT_MESSAGE", "COMPOSE_NUM_MESSAGE", "GET_RADIO_STATUS", "SET_RADIO_STATUS",
					"STATUS_EVENT_UNSUSCRIBE", "STATUS_EVENT_SUSCRIBE", "GET_APPOINTMENTS", "GET_TASKS", "GET_RSSFEED", "SMSINFO_HIDE"}; }
		}

		/// <summary>
		/// Write-only; must be set before any command or event handler runs, as all of them report
		/// through _Container.
		/// </summary>
		public ICommandsContainer Container
		{
			set {_Container = value;}
		}

		/// <summary>
		/// Unknown command names fall through the switch and do nothing. Fields are read by
		/// position without length checks, so arguments must carry every field the chosen case
		/// reads. Locals declared in one case share the switch scope with later cases.
		/// </summary>
		public void DoFSCommand(string cmd, string arguments)
		{
			string[] args = null;
			string[] coords = null;
			OutlookSession ses = null;
			OutlookNotifier.TaskFilter tf;

			switch (cmd)
			{

				// Arguments are "source|variable". The variable gets Navigator.GetRSS's result, or
				// "" when it returns null or throws; on a throw the message is also shown.
				case "GET_RSSFEED":
					args = arguments.Split('|');
					try
					{
						string val = Navigator.GetRSS(args[0]);

						if (val == null)
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(args[1], "");
						else
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(args[1], val);
					}
					catch (Exception e)
					{
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(args[1], "");
						System.Windows.Forms.MessageBox.Show(e.Message);
					}

					break;

				// Argument is an OutlookFolder name, parsed ignoring case. lock(Outlook) needs
				// Initialize to have run, and the break inside the lock still releases it.
				case "POOM_EVENT_UNSUSC":
					lock(Outlook)
					{
						OutlookFolder folder;

						try
						{
							folder = (OutlookFolder)Enum.Parse(typeof(OutlookFolder), arguments, true);
						}
						catch
						{
							System.Windows.Forms.MessageBox.Show("POOM_EVENT_UNSUSC: Invalid Folder");
							break;
						}


						Outlook.RemoveNotification(folder);
					}
					break;
					
				// Later changes in the folder come back through Outlook_FolderChanged as
				// "<Folder>Changed" events.
				case "POOM_EVENT_SUSC":
					lock(Outlook)
					{
						OutlookFolder folder;

						try
						{
							folder = (OutlookFolder)Enum.Parse(typeof(OutlookFolder), arguments, true);
						}
						catch
						{
							System.Windows.Forms.MessageBox.Show("POOM_EVENT_SUSC: Invalid Folder");
							break;
						}

						Outlook.AddNotification(folder);
					}

					break;
					
				// Arguments are "variable,count[,extra]". For example, "list,5" calls
				// GetNextAppointments(5, null), since a missing third field is passed as null.
				case "GET_APPOINTMENTS":
					lock(Outlook)
					{
						args = arguments.Split(',');
						string val = Outlook.GetNextAppointments(int.Parse(args[1]), args.Length>2 ? args[2] : null);

						lock(_Container.SynchRoot)
						_Container.FlashHost.SetVariable(args[0], val);

					}

					break;

				// Arguments are "variable,filter[,extra[,flag]]". Filter "all" selects
				// DueToday|Overdued, "overdued" selects only Overdued, and any other text selects
				// DueToday. The fourth field counts only when it equals "true" ignoring case.
				case "GET_TASKS":
					lock(Outlook)
					{
						args = arguments.Split(',');
						tf = OutlookNotifier.TaskFilter.None;
						args[1] = args[1].ToLower();
						if (args[1] == "all") tf = OutlookNotifier.TaskFilter.DueToday | OutlookNotifier.TaskFilter.Overdued;
						else if (args[1] == "overdued") tf = OutlookNotifier.TaskFilter.Overdued;
						else tf = OutlookNotifier.TaskFilter.DueToday;

						string val = Outlook.GetTasks(tf, (args.Length > 2)? args[2] : null, args.Length > 3 ? args[3].ToLower() == "true" : false);

						lock(_Container.SynchRoot)
						_Container.FlashHost.SetVariable(args[0], val);
					}

					break;

				// Arguments are "oid,file,variable,width,height,browse". Writes a width x height
				// JPEG of either a user-chosen image or the contact picture, and sets the variable
				// to the contact's numbers plus "|true" or "|false".
				case "CONTACT_IMG":
					args = arguments.Split(',');
					// System.Drawing writes the jpg by the platform's own path (no-op on the phone).
					args[1] = args[1].Replace('\\', System.IO.Path.DirectorySeparatorChar);
					// A plain local string named var; the REG_EVENT_SUSCRIBE and CALL cases reuse
					// it.
					string var = args[1];
					ses = Outlook.Session;
					Microsoft.WindowsMobile.PocketOutlook.ContactCollection contacts;

					// When no contact matches the id, the case ends without setting any variable.
					contacts = ses.Contacts.Items.Restrict("[Oid]=" + args[0]);

					if (contacts.Count == 0) break;

					// Numbers are laid out as mobile|home+home2|business+business2, with each pair
					// joined without a separator. For example, mobile "11", no home numbers, and
					// business numbers "22" and "33" give "11||2233".
					string numbers = "";
					if (contacts[0].MobileTelephoneNumber != null)
						numbers += contacts[0].MobileTelephoneNumber;

					numbers += "|";
					if (contacts[0].HomeTelephoneNumber != null)
						numbers += contacts[0].HomeTelephoneNumber;

					if (contacts[0].Home2TelephoneNumber != null)
						numbers += contacts[0].Home2TelephoneNumber;

					numbers += "|";
					if (contacts[0].BusinessTelephoneNumber != null)
						numbers += contacts[0].BusinessTelephoneNumber;

					if (contacts[0].Business2TelephoneNumber != null)
						numbers += contacts[0].Business2TelephoneNumber;

					int width = int.Parse(args[3]);
					int height = int.Parse(args[4]);

					System.Drawing.Bitmap img = null;
					// Only when browse is "true" and the user agrees; a picked file is resized,
					// replaces the target file, and the variable is set.
					if (args[5] == "true")
					{
						if (System.Windows.Forms.MessageBox.Show("Do you want to browse for a picture?", "", System.Windows.Forms.MessageBoxButtons.YesNo,
							System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
						{
							BelteNo.FileSelector fp = new BelteNo.FileSelector();
							fp.StartPath = BelteNo.Config.ConfigProvider.AppPath;
							fp.Pattern = "*.jpg|*.bmp";
							fp.ShowDialog();

							if (fp.SelectedFile != null)
							{
								try
								{
									
									img = ImageHelper.Resize(fp.SelectedFile, width, height);

									if (System.IO.File.Exists(args[1])) 
										System.IO.File.Delete(args[1]);

									img.Save(args[1], System.Drawing.Imaging.ImageFormat.Jpeg);
									lock(_Container.SynchRoot)
                                        _Container.FlashHost.SetVariable(args[2], numbers+"|true");
									img.Dispose();
									fp.Dispose();
									fp = null;
									
								}
								catch (Exception e)
								{
									System.Windows.Forms.MessageBox.Show(e.Message);
								}
								// fp is null only when the try finished, so the break skips the
								// contact picture. After an exception the code disposes the
								// selector and goes on with the contact's own picture.
								if (fp == null) break;
							}
							// Reached when no file was chosen or resizing failed.
							fp.Dispose();
							fp = null;
						}
					}

					// No stored picture: report the numbers with "|false" and leave any existing
					// file in place.
					if (contacts[0].Picture == null)
					{
						lock(_Container.SynchRoot)
							_Container.FlashHost.SetVariable(args[2], numbers + "|false");
						break;
					}

					img = new System.Drawing.Bitmap(contacts[0].Picture);

					// The whole source is stretched into the target rectangle, so aspect ratio is
					// not kept; for example, a 96x120 picture becomes 64x64 when those sizes are
					// asked.
					if (img.Width != width || img.Height != height)
					{
						System.Drawing.Bitmap scaledPicture = null;
						scaledPicture = new System.Drawing.Bitmap(width, height);

						System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(scaledPicture);
						try
						{
						gr.DrawImage(img, new System.Drawing.Rectangle(0,0,scaledPicture.Width, scaledPicture.Height), 
							new System.Drawing.Rectangle(0,0,img.Width,img.Height), System.Drawing.GraphicsUnit.Pixel);
						}
						finally
						{
							if (gr != null) gr.Dispose();
						}

						img.Dispose();

						img = scaledPicture;
					}

					// An existing file is deleted before Save writes the new JPEG.
					if (System.IO.File.Exists(args[1])) System.IO.File.Delete(args[1]);
					img.Save(args[1], System.Drawing.Imaging.ImageFormat.Jpeg);
					lock(_Container.SynchRoot)
						_Container.FlashHost.SetVariable(args[2], numbers+"|true");
					img.Dispose();

					break;

				// Writes "0" when playing or "1" otherwise, directly followed by the current
				// title, e.g. "0Title".
				case "S2P_STATUS":
					lock(_Container.SynchRoot)
					_Container.FlashHost.SetVariable(arguments, (S2PControl.IsPlaying() ? "0" : "1") + S2PControl.CurrentTitle());
					break;

				// Unrecognized actions are ignored.
				case "S2P_COMMAND":
					switch (arguments)
					{
						case "Play": S2PControl.Play(); break;
						case "Pause": S2PControl.Play(); break;
						case "Next": S2PControl.Next(); break;
						case "Prev": S2PControl.Prev(); break;
					}
					break;

				case "OPEN_CALL_LOG":
					BelteNo.Win32.PhoneShowCallLog(BelteNo.Win32.CALLLOGFILTER.CALLLOGFILTER_MISSED);
					break;

				// Paths outside the container's AppPath are ignored without a message; a failed
				// delete shows one.
				case "DELETE_FILE":
					if (!IsInsideFolder(arguments, _Container.AppPath)) break;
					try
					{
						System.IO.File.Delete(arguments);
					}
					catch
					{
						System.Windows.Forms.MessageBox.Show("Could not delete " + arguments);
					}
					break;

				// Arguments are "source,file,variable,browse[,big]". A missing fifth field counts
				// as big, meaning 32 pixels rather than 16. The variable gets "true" when a JPEG
				// was written, "exe" when no icon was obtained or the source is .mscr, and "lnk"
				// for a shortcut not leading to an .exe or an outres.dll index.
				case "EXTRACT_ICON":
					args = arguments.Split(',');
					args[1] = args[1].Replace('\\', System.IO.Path.DirectorySeparatorChar);
					int outindex = 0;
					System.Drawing.Bitmap bmp = null;
					bool isBig = (args.Length < 5) || (args[4] == "true");

					if (args[3] == "true")
					{
						if (System.Windows.Forms.MessageBox.Show("Do you want to browse for a picture?", "", System.Windows.Forms.MessageBoxButtons.YesNo,
							System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
						{
							BelteNo.FileSelector fp = new BelteNo.FileSelector();
							fp.StartPath = BelteNo.Config.ConfigProvider.AppPath;
							fp.Pattern = "*.jpg|*.bmp";
							fp.ShowDialog();

							if (fp.SelectedFile != null)
							{
								try
								{
									int size = isBig ? 32 : 16;
									bmp = ImageHelper.Resize(fp.SelectedFile, size, size);

									if (System.IO.File.Exists(args[1])) 
										System.IO.File.Delete(args[1]);

									bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Jpeg);
									lock(_Container.SynchRoot)
										_Container.FlashHost.SetVariable(args[2], "true");
									bmp.Dispose();
									fp.Dispose();
									fp = null;
								}
								catch (Exception e)
								{
									System.Windows.Forms.MessageBox.Show(e.Message);
								}
								if (fp == null) break;
							}
							fp.Dispose();
							fp = null;
						}
					}

					if (bmp == null)
					{
						if (args[0].EndsWith(".mscr"))
						{
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(args[2], "exe");
							break;
						}
		
						// The shortcut is read as text and split on '#'; the part after the first
						// '#' is the target, taken as one of the forms below.
						if (args[0].EndsWith(".lnk"))
						{
							System.IO.StreamReader sr = System.IO.File.OpenText(args[0]);
							string str = sr.ReadToEnd();
							sr.Close();
							string[] lops = str.Split('#');

							// Quoted target: take the text between the first two quotes, e.g.
							// "\Windows\a.exe" -b gives \Windows\a.exe.
							if (lops[1][0] == '\"')
							{
								args[0] = lops[1].Substring(1, lops[1].IndexOf('\"',1) - 1);	
							}
							else if (lops[1].IndexOf("?outres.dll,") != -1)
							{
								args[0] = "\\Windows\\outres.dll";
								// 12 is the length of "?outres.dll,", so the index is the text
								// after that marker; for example "?outres.dll,7" gives 7.
								outindex = int.Parse(lops[1].Substring(lops[1].IndexOf("?outres.dll,")+12));
							}
							else if (lops[1].IndexOf(' ') != -1)
							{
								// Unquoted target with arguments: keep the text before the first
								// space.
								args[0] = lops[1].Substring(0, lops[1].IndexOf(' '));
							}
							else
							{
								args[0] = lops[1];
							}

							// A target that is not an .exe and has no outres index is reported as
							// "lnk" without extraction.
							if (!args[0].EndsWith(".exe") && (outindex == 0))
							{
								lock(_Container.SynchRoot)
									_Container.FlashHost.SetVariable(args[2], "lnk");
								break;
							}
						}

						// outindex stays 0 unless it came from an outres.dll reference.
						System.Drawing.Icon ico = IconExtractor.ExtractIconFromExe(args[0], isBig, outindex);

						if (ico == null)
						{
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(args[2], "exe");
							break;
						}

						bmp = IconExtractor.GetBitmap(ico);
					}

					if (bmp != null)
					{
						// Only the width is compared with the requested 32 or 16; the redraw then
						// sets both sides.
						if (((isBig) && (bmp.Width != 32)) || ((!isBig) && (bmp.Width != 16)))
						{
							System.Drawing.Bitmap scaledBitmap = null;

							if (isBig)
								scaledBitmap = new System.Drawing.Bitmap(32,32);
							else
								scaledBitmap = new System.Drawing.Bitmap(16,16);

							System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(scaledBitmap);
							try
							{

							gr.DrawImage(bmp, new System.Drawing.Rectangle(0,0,scaledBitmap.Width,scaledBitmap.Height), 
								new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height), System.Drawing.GraphicsUnit.Pixel);
							}
							finally
							{
								if (gr != null) gr.Dispose();
							}

							bmp.Dispose();

							bmp = scaledBitmap;
						}

						if (System.IO.File.Exists(args[1])) System.IO.File.Delete(args[1]);
						bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Jpeg);
						lock(_Container.SynchRoot)
							_Container.FlashHost.SetVariable(args[2], "true");
						bmp.Dispose();
					}
					else
					{
						lock(_Container.SynchRoot)
							_Container.FlashHost.SetVariable(args[2], "exe");
					}

					break;

				// Arguments are "url|variable"; same reporting as GET_RSSFEED, with
				// Navigator.GetUrl supplying the text.
				case "GET_URL":
					args = arguments.Split('|');
					try
					{
						string val = Navigator.GetUrl(args[0]);

						if (val == null)
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(args[1], "");
						else
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(args[1], val);
					}
					catch (Exception e)
					{
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(args[1], "");
						System.Windows.Forms.MessageBox.Show(e.Message);
					}
					break;

				// A non-empty choice has spaces turned into '+', e.g. "Santa Cruz" becomes
				// "Santa+Cruz". It is saved as "loc" in cfg\location.xml and written to the
				// variable named by arguments when that name is not empty.
				case "SET_REGION":
					RegionInfoSelect rselect = new RegionInfoSelect();
					rselect.AppPath = _Container.AppPath;
					rselect.ShowDialog();
					if (rselect.Region != "")
					{
						rselect.Region = rselect.Region.Replace(" ", "+");
						BelteNo.Config.ConfigProvider.SaveConfig(_Container.AppPath + "\\cfg\\location.xml", "loc", rselect.Region);
						if (arguments != "")
							lock(_Container.SynchRoot)
								_Container.FlashHost.SetVariable(arguments, rselect.Region);
					}
					rselect.Dispose();
					break;

				// Prompts only when no region is stored. If the prompt yields nothing, a stored
				// empty value is still reported, and a null one sets no variable.
				case "GET_REGION":
					string region = BelteNo.Config.ConfigProvider.GetConfig(_Container.AppPath + "\\cfg\\location.xml", "loc");
					if (region == null || region == "")
					{
						rselect = new RegionInfoSelect();
						rselect.AppPath = _Container.AppPath;
						rselect.ShowDialog();
						if (rselect.Region != "")
						{
							rselect.Region = rselect.Region.Replace(" ", "+");
							BelteNo.Config.ConfigProvider.SaveConfig(_Container.AppPath + "\\cfg\\location.xml", "loc", rselect.Region);
							region = rselect.Region;
						}
						rselect.Dispose();

					}
					if (region != null)
						lock(_Container.SynchRoot)
							_Container.FlashHost.SetVariable(arguments, region);
					break;

				// Only the first comma-separated field is used, parsed as a SoundType name
				// ignoring case.
				case "SET_SOUND_PROFILE":
					args = arguments.Split(',');
					SoundType type;

					try
					{
						type = (SoundType)Enum.Parse(typeof(SoundType), args[0], true);
					}
					catch
					{
						System.Windows.Forms.MessageBox.Show("GET_SYS_VALUE: Invalid Property");
						break;
					}

					SoundProfile.SetProfile(type);
					break;

				case "GET_SOUND_PROFILE":
					// Reads the same value rState monitors. Values 0, 1 and 2 map to On, Vibrate
					// and None; other values set nothing, and a missing value name reads as 0.
					int val2 = (int)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\ControlPanel\\Notifications\\ShellOverrides",
						"Mode", 0);

					lock(_Container.SynchRoot)
						switch (val2)
						{
							case 0:
								_Container.FlashHost.SetVariable(arguments, "On");
								break;
							case 1:
								_Container.FlashHost.SetVariable(arguments, "Vibrate");
								break;
							case 2:
								_Container.FlashHost.SetVariable(arguments, "None");
								break;
						}

					break;

				// Arguments are "property,variable"; the current value is written as text, or ""
				// when it is null.
				case "GET_SYS_VALUE":
					args = arguments.Split(',');
					SystemProperty prop;

					try
					{
						prop = (SystemProperty)Enum.Parse(typeof(SystemProperty), args[0], true);
					}
					catch
					{
						System.Windows.Forms.MessageBox.Show("GET_SYS_VALUE: Invalid Property");
						break;
					}

					object sysVal = SystemState.GetValue(prop);
					if (sysVal == null) sysVal = "";

					lock(_Container.SynchRoot)
						_Container.FlashHost.SetVariable(args[1], sysVal.ToString());
					break;

				// Events for the property come back as "<Property>Changed" through state_Changed.
				case "STATUS_EVENT_SUSCRIBE":
					Suscribe(arguments);
					break;

				case "STATUS_EVENT_UNSUSCRIBE":
					UnSuscribe(arguments);
					break;

				// Arguments are "key,valueName,variable"; the variable receives the event name,
				// which the host passes back to REG_EVENT_UNSUSCRIBE.
				case "REG_EVENT_SUSCRIBE":
					args = arguments.Split(',');
					var = RegSuscribe(args[0], args[1]);

					lock(_Container.SynchRoot)
						_Container.FlashHost.SetVariable(args[2], var);
					break;

				case "REG_EVENT_UNSUSCRIBE":
					RegUnSuscribe(arguments);
					break;

				// Arguments are "radio,state". Only the first character of radio is checked (P, B
				// or W); any other character shows a message and returns from the method, which
				// releases the lock. Any state other than "on", ignoring case, turns the radio
				// off.
				case "SET_RADIO_STATUS":
					lock(RadioSyncRoot)
					{
						args = arguments.Split(',');
						BelteNo.RadioDevice device;

						switch (args[0][0])
						{
							case 'P': device = radioMan.PhoneDevice; break;
							case 'B': device = radioMan.BluetoothDevice; break;
							case 'W': device = radioMan.WiFiDevice; break;
							default:
								System.Windows.Forms.MessageBox.Show("SET_RADIO_STATUS: Invalid radio param");
								return;
						}

						if (args[1].ToLower() == "on")
						{
							// For WiFi the power state is set to D0 before enabling and to D4
							// after disabling. The second check re-reads Status after ChangeState.
							if (args[0][0] == 'W' && device.Status != BelteNo.Status.Enabled)
								radioMan.WiFiToggle(device.DeviceName,
									BelteNo.RadioDeviceManager.CEDEVICE_POWER_STATE.D0);
							if (device.Status != BelteNo.Status.Enabled)
								device.ChangeState(true);

						}
						else
						{
							if (device.Status != BelteNo.Status.Disabled)
								device.ChangeState(false);
							if (args[0][0] == 'W' && device.Status != BelteNo.Status.Disabled)
								radioMan.WiFiToggle(device.DeviceName,
									BelteNo.RadioDeviceManager.CEDEVICE_POWER_STATE.D4);
						}
						// Each device taken from radioMan is disposed once used.
						device.Dispose(); device = null;
					}
					break;

				// Arguments are "radio,variable"; the variable gets "on" only for Enabled and
				// "off" for any other status.
				case "GET_RADIO_STATUS":
					BelteNo.RadioDevice device2;
					lock(RadioSyncRoot)
					{
						args = arguments.Split(',');

						switch (args[0][0])
						{
							case 'P': device2 = radioMan.PhoneDevice; break;
							case 'B': device2 = radioMan.BluetoothDevice; break;
							case 'W': device2 = radioMan.WiFiDevice; break;
							default:
								System.Windows.Forms.MessageBox.Show("GET_RADIO_STATUS: Invalid radio param");
								return;
						}
					}

					lock(_Container.SynchRoot)
						_Container.FlashHost.SetVariable(args[1], device2.Status == BelteNo.Status.Enabled ? "on" : "off");
					device2.Dispose(); device2 = null;

					break;

				// Switches the messaging application to the session's SMS account; Outlook must
				// already exist from Initialize.
				case "OPEN_SMS":
					ses = Outlook.Session;
					MessagingApplication.SwitchToAccount(ses.SmsAccount);

					break;

				// Arguments are "x;y" parsed with the invariant culture, so '.' is the decimal
				// mark. When x is at or below -300 nothing is stored; otherwise the position is
				// kept and the raw text saved as SMSINFO_LastPos.
				case "SMSINFO_MOVED":
					coords = arguments.Split(';');
					float x = float.Parse(coords[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
					float y = float.Parse(coords[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

					if (x <= -300) break;

					KSMSInfoX = x;
					KSMSInfoY = y;
					BelteNo.Config.ConfigProvider.SaveConfig(BelteNo.Config.ConfigProvider.AppPath + "\\" + "cfg" + "\\" + "common.xml", "SMSINFO_LastPos", arguments);
					break;

				// Turns notifications off; sms_MessageReceived drops messages while smsShow is
				// false.
				case "SMSINFO_HIDE":
					smsShow = false;
					BelteNo.Config.ConfigProvider.SaveConfig(BelteNo.Config.ConfigProvider.AppPath + "\\" + "cfg" + "\\" + "common.xml", "SMSINFO_Show", "false");
					break;

				// Turns notifications on and keeps the position only when x is positive. It then
				// flushes any buffered summary through RiseEvent.
				case "SMSINFO_OPENED":
					smsShow = true;
					BelteNo.Config.ConfigProvider.SaveConfig(BelteNo.Config.ConfigProvider.AppPath + "\\" + "cfg" + "\\" + "common.xml", "SMSINFO_Show", "true");
					coords = arguments.Split(';');
					x = float.Parse(coords[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
					y = float.Parse(coords[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

					if (x > 0)
					{
						KSMSInfoX = x;
						KSMSInfoY = y;
					}

					RiseEvent();
					break;

				// Sets the variable to "name|itemId" for the chosen contact, or "" when the dialog
				// is cancelled.
				case "SELECT_EXISTING_CONTACT":
					Microsoft.WindowsMobile.Forms.ChooseContactDialog ccd = new Microsoft.WindowsMobile.Forms.ChooseContactDialog();
					ccd.ChooseContactOnly = true;
					ccd.HideNew = true;
					if (ccd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						lock(_Container.SynchRoot)
							_Container.FlashHost.SetVariable(arguments, ccd.SelectedContactName + "|" + ccd.SelectedContact.ItemId);
					}
					else
					{
						lock(_Container.SynchRoot)
							_Container.FlashHost.SetVariable(arguments, "");
					}
					ccd.Dispose();
					break;

				// Arguments are "kind,value[,field]". With kind "OID", value is a contact id and
				// field (MOBILE, HOME, HOME2, BUSINESS, BUSINESS2) picks the number; any other
				// kind dials value as given.
				case "CALL":
					args = arguments.Split(',');
					var = args[1];

					if (args[0] == "OID")
					{
						ses = Outlook.Session;
						contacts = ses.Contacts.Items.Restrict("[Oid]=" + args[1]);
						
						if (contacts.Count > 0)
						{
							switch (args[2])
							{
								case "MOBILE":
									var = contacts[0].MobileTelephoneNumber;
									break;
								case "HOME":
									var = contacts[0].HomeTelephoneNumber;
									break;
								case "HOME2":
									var = contacts[0].Home2TelephoneNumber;
									break;
								case "BUSINESS":
									var = contacts[0].BusinessTelephoneNumber;
									break;
								case "BUSINESS2":
									var = contacts[0].Business2TelephoneNumber;
									break;
							}
						}
					}
					
					// A null number, such as an empty field on the contact, ends the case without
					// dialing.
					if (var == null) break;
					
					Microsoft.WindowsMobile.Telephony.Phone p = new Microsoft.WindowsMobile.Telephony.Phone();
					// The number is passed with a NUL character appended.
					p.Talk(var + "\0", false);

					break;
				
				// Arguments are "oid,variable"; the layout matches CONTACT_IMG without the picture
				// flag, and an unknown id writes "".
				case "CONTACT_INFO":
					args = arguments.Split(',');
					string numbers2 = "";
					ses = Outlook.Session;
					contacts = ses.Contacts.Items.Restrict("[Oid]=" + args[0]);
						
					if (contacts.Count > 0)
					{
						if (contacts[0].MobileTelephoneNumber != null)
							numbers2 += contacts[0].MobileTelephoneNumber;

						numbers2 += "|";
						if (contacts[0].HomeTelephoneNumber != null)
							numbers2 += contacts[0].HomeTelephoneNumber;

						if (contacts[0].Home2TelephoneNumber != null)
							numbers2 += contacts[0].Home2TelephoneNumber;

						numbers2 += "|";
						if (contacts[0].BusinessTelephoneNumber != null)
							numbers2 += contacts[0].BusinessTelephoneNumber;

						if (contacts[0].Business2TelephoneNumber != null)
							numbers2 += contacts[0].Business2TelephoneNumber;
					}

					lock(_Container.SynchRoot)
						_Container.FlashHost.SetVariable(args[1], numbers2);

					break;

				// Opens an SMS compose form to the contact's mobile number; nothing happens when
				// the contact or that number is missing.
				case "COMPOSE_CONTACT_MESSAGE":
					ses = Outlook.Session;
                    contacts = ses.Contacts.Items.Restrict("[Oid]=" + arguments);
						
					if (contacts.Count > 0)
						if (contacts[0].MobileTelephoneNumber != null)
							MessagingApplication.DisplayComposeForm(ses.SmsAccount.Name, contacts[0].MobileTelephoneNumber);
					
					break;

				// The argument is used as the recipient exactly as given.
				case "COMPOSE_NUM_MESSAGE":
					ses = Outlook.Session;
					MessagingApplication.DisplayComposeForm(ses.SmsAccount.Name, arguments);
					break;
			}
		}

		/// <summary>
		/// Must run once before commands that use Outlook, radioMan or the SMS state. The
		/// interceptor only notifies, so messages still arrive normally, and it matches any message
		/// class containing "SMS" ignoring case.
		/// </summary>
		public void Initialize()
		{
			sms = new MessageInterceptor(InterceptionAction.Notify, false);
			MessageCondition condition = new MessageCondition();
			condition.ComparisonType = MessagePropertyComparisonType.Contains;
			condition.Property = MessageProperty.MessageClass;
			condition.ComparisonValue = "SMS";
			condition.CaseSensitive = false;
			sms.MessageCondition = condition;
			sms.MessageReceived += MessageReceivedHandler;

			// Tracks the unread SMS count so smsState_Changed can close the widget once all are
			// read.
			smsState = new SystemState(SystemProperty.MessagingSmsUnread);
			smsState.Changed += new ChangeEventHandler(smsState_Changed);

			radioMan = new BelteNo.RadioDeviceManager();

			// Watches the sound mode value that GET_SOUND_PROFILE reads and reports changes as
			// SoundProfileChanged.
			rState = new BelteNo.RegistryMonitor(BelteNo.RegistryRoot.HKEY_CURRENT_USER,
				"ControlPanel\\Notifications\\ShellOverrides", "Mode");
			rState.Changed += new BelteNo.RegistryChangedEvent(rState_Changed);

			Outlook = new OutlookNotifier();
			Outlook.FolderChanged += new OutlookFolderChangedEventHandler(this.Outlook_FolderChanged);

			// Restores visibility and position from common.xml; the position is "x;y" in invariant
			// format, the text SMSINFO_MOVED saves.
			smsShow = BelteNo.Config.ConfigProvider.GetConfig(BelteNo.Config.ConfigProvider.AppPath + "\\" + "cfg" + "\\" + "common.xml", "SMSINFO_Show") == "true";
			string coords = BelteNo.Config.ConfigProvider.GetConfig(BelteNo.Config.ConfigProvider.AppPath + "\\" + "cfg" + "\\" + "common.xml", "SMSINFO_LastPos");
			// An empty stored position keeps the 100,100 defaults.
			if (coords != "")
			{
				string[] c = coords.Split(';');
				KSMSInfoX = float.Parse(c[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
				KSMSInfoY = float.Parse(c[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Raises "&lt;Folder&gt;Changed" with the list change type, or "" when the notifier sends
		/// no change details.
		/// </summary>
		void Outlook_FolderChanged(object sender, OutlookFolderChangedEventArgs e)
		{
			_Container.RaiseEvent(e.Folder.ToString() + "Changed", (e.Args != null) ? e.Args.ListChangedType.ToString() : "");
		}

		/// <summary>
		/// Sends the new mode number as text; GET_SOUND_PROFILE maps the same numbers to names.
		/// </summary>
		void rState_Changed(object sender, BelteNo.RegistryChangedEventArgs e)
		{
			_Container.RaiseEvent("SoundProfileChanged", e.Value.ToString());
		}

		/// <summary>
		/// Buffers incoming SMS while notifications are on. If the SMSINFO widget already has
		/// coordinates, the summary is raised at once. Otherwise the widget is dropped at the saved
		/// position and the summary stays buffered until RiseEvent runs, as SMSINFO_OPENED does.
		/// </summary>
		void sms_MessageReceived(object sender, MessageInterceptorEventArgs e)
		{
			if (!(e.Message is SmsMessage)) return;
			if (!smsShow) return;

			SmsMessage message = (SmsMessage)e.Message;
			// A later message increments count, and a different sender replaces the name with "New
			// Messages ". For example, messages from A, A, then B leave count 3 and that marker.
			if (smsSender != "")
			{
				count++;
				if (smsSender != message.From.Name)
					smsSender = "New Messages ";
			}
			else
			{
				count = 1;
				smsSender = message.From.Name;
			}
			// Date and body always come from the newest message; the date reads like "05/03
			// 14:07".
			smsDate = e.Message.LastModified.ToString("dd/MM HH:mm");
			smsText = message.Body;

			float x, y;

			if (_Container.CurrentCoords("SMSINFO", out x, out y))
			{
				RiseEvent();
			}
			else
			{
				_Container.DropWidget("SMSINFO", KSMSInfoX, KSMSInfoY);
			}
		}

		/// <summary>
		/// Sends the buffer as SMS_ARRIVED and clears it, doing nothing when it is empty. One
		/// message gives "sender|date#body"; more give "sender(n)|date#body", e.g. "New Messages
		/// (3)|05/03 14:07#text".
		/// </summary>
		void RiseEvent()
		{
			if (smsSender != "")
			{
				if (count == 1)
					_Container.RaiseEvent("SMS_ARRIVED", smsSender + "|" + smsDate + "#" + smsText);
				else
					_Container.RaiseEvent("SMS_ARRIVED", smsSender + "(" + count.ToString() + ")|" + smsDate + "#" + smsText);

				smsSender = "";
				smsText = "";
				smsDate = "";
				count = 0;
			}
		}

		/// <summary>
		/// When unread SMS drop to zero the widget closes and the buffer is discarded, so read
		/// messages are not reported later.
		/// </summary>
		void smsState_Changed(object sender, ChangeEventArgs args)
		{
			if (SystemState.MessagingSmsUnread == 0)
			{
				_Container.CloseWidget("SMSINFO");
				smsSender = "";
				smsText = "";
				smsDate = "";
				count = 0;
			}
		}

		#endregion

		/// <summary>
		/// Accepts a path only when it starts with baseFolder (case-sensitive), the next character
		/// is a separator unless baseFolder ends with one, and no later segment is "..". For
		/// example, with base "\App", "\App\img\a.jpg" passes while "\AppData\a" and "\App\..\x"
		/// fail. An empty baseFolder leaves only the ".." check.
		/// </summary>
		private static bool IsInsideFolder(string path, string baseFolder)
		{
			if (path == null || baseFolder == null || path.IndexOf(baseFolder) != 0) return false;
			string rest = path.Substring(baseFolder.Length);
			if (baseFolder.Length > 0 && rest.Length > 0 && !baseFolder.EndsWith("\\") && !baseFolder.EndsWith("/")
				&& rest[0] != '\\' && rest[0] != '/')
				return false;
			foreach (string part in rest.Split('\\', '/'))
			{
				// Trim makes a segment such as " .. " fail as well.
				if (part.Trim() == "..") return false;
			}
			return true;
		}

		#region Public accesible functions
		/// <summary>
		/// The first request for a property creates a SystemState wired to state_Changed, and later
		/// requests only increment Suscribers. An unknown property name shows a message and changes
		/// nothing.
		/// </summary>
		public void Suscribe(string propertyName)
		{
			SystemProperty property;
			try
			{
				property = (SystemProperty)Enum.Parse(typeof(SystemProperty), propertyName, true);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Suscription: Invalid Property");
				return;
			}

			SuscribedEvent@event = null;

			lock(Events)
			{
				if (!Events.TryGetValue(property, out @event))
				{
					@event = new SuscribedEvent();
					@event.Suscribers = 0;
					SystemState state = new SystemState(property, false);
					state.Changed += StateChangedHandler;
					@event.state = state;
                    Events.Add(property, @event);
				}
				@event.Suscribers++;
			}
		}

		/// <summary>
		/// Each call undoes one Suscribe. The SystemState is disposed and the entry removed when
		/// the count reaches zero, and a property with no entry is ignored.
		/// </summary>
		public void UnSuscribe(string propertyName)
		{
			SystemProperty property;
			try
			{
				property = (SystemProperty)Enum.Parse(typeof(SystemProperty), propertyName, true);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("UnSuscribe: Invalid Property");
				return;
			}

			SuscribedEvent@event = null;
			lock(Events)
			{
				if (Events.TryGetValue(property, out @event))
				{
					@event.Suscribers--;
					if (@event.Suscribers == 0)
					{
						@event.Dispose();
						@event = null;
						Events.Remove(property);
					}
				}
			}
		}

		/// <summary>
		/// Forwards the change as "&lt;Property&gt;Changed" with the new value as text, but only
		/// while the property is still in Events. A callback arriving after the last unsubscribe is
		/// therefore dropped.
		/// </summary>
		void state_Changed(object sender, ChangeEventArgs args)
		{
			SystemState state = (SystemState)sender;

			SuscribedEvent@event = null;
			bool exists = false;
			lock(Events) exists = Events.TryGetValue(state.Property, out @event);

			if(exists)
				_Container.RaiseEvent(state.Property.ToString() + "Changed", args.NewValue.ToString());
		}

		/// <summary>
		/// Identifies a registry value by the hash code of "key-&gt;value". The first request
		/// creates the RegistryState; later ones only increment Suscribers. If the hash is -12345,
		/// the method returns "-12345Changed".
		/// </summary>
		public string RegSuscribe(string key, string value)
		{
			string sKey = key+"->"+value;
			int regId = sKey.GetHashCode();
			SuscribedEvent regEvent = null;
			lock(RegEvents)
			{
				if (!RegEvents.TryGetValue(regId, out regEvent))
				{
					regEvent = new SuscribedEvent();
					regEvent.Suscribers = 0;
					regEvent.state = new Microsoft.WindowsMobile.Status.RegistryState(key, value, false);
					regEvent.state.Changed += new ChangeEventHandler(reg_state_Changed);
					RegEvents.Add(regId, regEvent);
				}
				regEvent.Suscribers++;
			}
			return regId.ToString() + "Changed";
		}

		public void RegUnSuscribe(string eventName)
		{
			// Removes the "Changed" suffix and parses the rest, so eventName must be exactly what
			// RegSuscribe returned; "-12345Changed" gives -12345.
			int regId = int.Parse(eventName.Substring(0,eventName.Length-"Changed".Length));

			SuscribedEvent regEvent = null;

			lock(RegEvents)
				if (RegEvents.TryGetValue(regId, out regEvent))
				{
					regEvent.Suscribers--;
					if (regEvent.Suscribers == 0)
					{
						regEvent.Dispose();
						regEvent = null;
						RegEvents.Remove(regId);
					}
				}
		}

		/// <summary>
		/// Rebuilds the id from Key and ValueName the way RegSuscribe built it, so the raised name
		/// matches the one handed to the host.
		/// </summary>
		void reg_state_Changed(object sender, ChangeEventArgs args)
		{
			RegistryState state = (RegistryState)sender;

			string sKey = state.Key+"->"+state.ValueName;
			int regId = sKey.GetHashCode();

			SuscribedEvent regEvent = null;
			bool exists = false;
			lock(RegEvents) exists = RegEvents.TryGetValue(regId, out regEvent);

			if (exists)
				_Container.RaiseEvent(regId.ToString() + "Changed", args.NewValue.ToString());
		}
		#endregion
	}
}
