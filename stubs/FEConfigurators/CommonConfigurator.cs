// Stand-in for the product's common configurator, the plug-in that configures every widget with a
// SimpleConfigurator. Nothing here says what its window shows, so it writes to standard error what
// it would configure: each widget of configurators\simple_config.xml with its text.
using System;
using System.Xml;
using BelteNo.Plugins.Interfaces;

namespace FEConfigurators
{
	public class CommonConfigurator : IConfigurator
	{
		public void Open(string AppPath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(AppPath + "\\configurators\\simple_config.xml");
			foreach (XmlElement widget in doc.SelectNodes("/Configs/Widget"))
				Console.Error.WriteLine("CommonConfigurator.Open widget=" + widget.GetAttribute("UniqueID") + " config=" + widget.InnerText);
		}

		public void Uninstalling(bool updating)
		{
			Console.Error.WriteLine("CommonConfigurator.Uninstalling updating=" + updating);
		}
	}
}
