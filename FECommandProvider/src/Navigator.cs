using System.IO;
using System.Net;
using System.Xml;

namespace FECommandProvider
{
	/// <summary>
	/// Reads web addresses. A request that fails throws.
	/// </summary>
	public class Navigator
	{
		public static string GetUrl(string url)
		{
			WebRequest request = WebRequest.Create(url);
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// The feed's items as "|title|link" each, for example "|A|http://a|B|http://b".
		/// </summary>
		public static string GetRSS(string url)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(GetUrl(url));
			string ret = "";
			foreach (XmlNode item in doc.SelectNodes("//item"))
			{
				XmlNode title = item.SelectSingleNode("title");
				XmlNode link = item.SelectSingleNode("link");
				ret += "|" + (title == null ? "" : title.InnerText) + "|" + (link == null ? "" : link.InnerText);
			}
			return ret;
		}
	}
}
