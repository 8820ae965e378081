/*
 * Event data holding a widget name and its X and Y coordinates, plus the delegate type that the
 * container's widget events use.
 */
using System;

namespace BelteNo.Plugins.Interfaces
{
	public class WidgetEventArgs: EventArgs
	{
		string _Name;
		float _x;
		float _y;

		public string Name
		{
			get{return _Name;}
			set{_Name = value;}
		}
		public float X
		{
			get{return _x;}
			set{_x = value;}
		}
		public float Y
		{
			get{return _y;}
			set{_y = value;}
		}	
		public WidgetEventArgs(string n, float x, float y)
		{
			_x = x;
			_y = y;
			_Name = n;
		}
		/// <summary>
		/// Parses with the invariant culture, so "1.5" reads as 1.5 whatever the machine locale;
		/// text that is not a number makes float.Parse throw.
		/// </summary>
		public WidgetEventArgs(string n, string x, string y)
		{
			_x = float.Parse(x, System.Globalization.CultureInfo.InvariantCulture);
			_y = float.Parse(y, System.Globalization.CultureInfo.InvariantCulture);
			_Name = n;
		}
	}
	public delegate void WidgetEventHandler(object sender, WidgetEventArgs e);
}
