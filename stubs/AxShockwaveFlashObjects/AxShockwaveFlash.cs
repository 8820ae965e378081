// Stand-in for the Flash player ActiveX control (the AxShockwaveFlashObjects interop assembly).
// The player is a renderer and is not rebuilt here: this control plays the movie's part. Once Movie
// is set it reads lines from standard input and handles each on the UI thread: "NAME=VALUE" sets a
// variable as the movie's script would, any other line is "COMMAND ARGS" and raises FSCommand. Every
// SetVariable and TCallFrame the program makes is written as one line to standard output, and the
// last lines are drawn on the control's face.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
	public delegate void _IShockwaveFlashEvents_FSCommandEventHandler(object sender, _IShockwaveFlashEvents_FSCommandEvent e);

	public class _IShockwaveFlashEvents_FSCommandEvent
	{
		public string command;
		public string args;

		public _IShockwaveFlashEvents_FSCommandEvent(string command, string args)
		{
			this.command = command;
			this.args = args;
		}
	}

	public class AxShockwaveFlash : Control
	{
		private const int ShownLines = 12;
		private Dictionary<string, string> variables = new Dictionary<string, string>();
		private List<string> shown = new List<string>();
		private string movie;
		private Thread reader;

		public event _IShockwaveFlashEvents_FSCommandEventHandler FSCommand;

		public string Quality;
		public bool Menu;
		public bool playing;

		public string Movie
		{
			get { return movie; }
			set
			{
				movie = value;
				playing = true;
				if (reader == null)
				{
					reader = new Thread(new ThreadStart(ReadInput));
					reader.IsBackground = true;
					reader.Start();
				}
			}
		}

		public void Play()
		{
			playing = true;
		}

		public void StopPlay()
		{
			playing = false;
		}

		public void SetVariable(string name, string value)
		{
			lock (variables)
			{
				variables[name] = value;
			}
			Show("SetVariable " + name + "=" + value);
		}

		public string GetVariable(string name)
		{
			lock (variables)
			{
				string value;
				return variables.TryGetValue(name, out value) ? value : null;
			}
		}

		public void TCallFrame(string target, int frame)
		{
			Show("TCallFrame " + target + " " + frame);
		}

		/// <summary>
		/// Handles one line of the movie's part, as it comes on standard input.
		/// </summary>
		public void HandleLine(string line)
		{
			int eq = line.IndexOf('=');
			int space = line.IndexOf(' ');
			if (eq > 0 && (space == -1 || space > eq))
			{
				lock (variables)
				{
					variables[line.Substring(0, eq)] = line.Substring(eq + 1);
				}
				return;
			}
			string command = space == -1 ? line : line.Substring(0, space);
			string args = space == -1 ? "" : line.Substring(space + 1);
			if (FSCommand != null)
			{
				FSCommand(this, new _IShockwaveFlashEvents_FSCommandEvent(command, args));
			}
		}

		private void ReadInput()
		{
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				while (!IsHandleCreated && !IsDisposed)
				{
					Thread.Sleep(50);
				}
				if (IsDisposed)
				{
					return;
				}
				Invoke(new Action<string>(HandleLine), line);
			}
		}

		private void Show(string line)
		{
			Console.WriteLine(line);
			Console.Out.Flush();
			lock (shown)
			{
				shown.Add(line);
				if (shown.Count > ShownLines)
				{
					shown.RemoveAt(0);
				}
			}
			if (IsHandleCreated)
			{
				BeginInvoke(new MethodInvoker(Invalidate));
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(Color.Black);
			string text;
			lock (shown)
			{
				text = (movie ?? "") + "\n" + string.Join("\n", shown.ToArray());
			}
			using (Brush brush = new SolidBrush(Color.White))
			{
				e.Graphics.DrawString(text, Font, brush, ClientRectangle);
			}
		}
	}
}
