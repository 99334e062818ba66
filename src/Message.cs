using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Globalization;

namespace PelraRa
{
	/// <summary>
	/// A newspaper message of a service: the issue to download, queued as an XML file in the
	/// queue folder until its download is done.
	/// </summary>
	public class Message
	{
		public int id;
		public string service_name;
		public string message_file_name;
		public Hashtable parameters = new Hashtable();
		public ArrayList urls = new ArrayList();

		/// <summary>
		/// Saves the message as XML at message_file_name.
		/// </summary>
		public void flush()
		{
			XmlTextWriter w = new XmlTextWriter(message_file_name, System.Text.Encoding.UTF8);
			w.WriteStartElement("message");
			w.WriteAttributeString("id", id.ToString());
			w.WriteAttributeString("service", service_name);
			foreach(DictionaryEntry p in parameters)
			{
				w.WriteStartElement("parameter");
				w.WriteAttributeString("name", (string)p.Key);
				w.WriteString((string)p.Value);
				w.WriteEndElement();
			}
			foreach(string url in urls)
				w.WriteElementString("url", url);
			w.WriteEndElement();
			w.Close();
		}

		public void Load(string file)
		{
			XmlDocument xml = new XmlDocument();
			xml.Load(file);
			message_file_name = file;
			id = int.Parse(xml.DocumentElement.Attributes["id"].Value);
			service_name = xml.DocumentElement.Attributes["service"].Value;
			foreach(XmlNode node in xml.DocumentElement.ChildNodes)
			{
				if(node.Name == "parameter")
					parameters[node.Attributes["name"].Value] = node.InnerText;
				else if(node.Name == "url")
					urls.Add(node.InnerText);
			}
		}

		/// <summary>
		/// Where the issue is stored: "{issues folder of the service}/{title} {dd-MMM-yy}.npf".
		/// </summary>
		public string getFileName()
		{
			return Path.Combine(Options.getServiceIssuesFolder(service_name),
				parameters["title"] + " " + GetIssueDate().ToString("dd-MMM-yy", CultureInfo.InvariantCulture) + ".npf");
		}

		/// <summary>
		/// The issue id ends with the date as yyyyMMdd, "000000", a 4-digit version and "1001",
		/// so the date is the 8 digits that start 22 characters from its end.
		/// </summary>
		public DateTime GetIssueDate()
		{
			string issue_id = (string)parameters["issue-id"];
			return DateTime.ParseExact(issue_id.Substring(issue_id.Length - 22, 8), "yyyyMMdd", CultureInfo.InvariantCulture);
		}
	}
}
