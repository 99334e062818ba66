/*
 * Holds every setting as static fields shared by all forms and saves them as one XML file in a
 * fixed folder under the user's personal folder. init must run first. It sets the download and
 * queue folders that getServiceIssuesFolder and flush rely on, reads saved values over the
 * defaults and creates the folders. flush rewrites the whole file from the current fields, and
 * GetClientNumber calls flush the first time it makes a client number.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Reflection;

namespace PelraRa
{
	/// <summary>
	/// The program's settings, kept in options.xml in its folder; every form reads and writes them
	/// here. init loads them and flush saves them all, the services included.
	/// </summary>
	public class Options
	{
		/// <summary>
		/// Holds Service objects; callers cast the items back to Service and index the list by
		/// position.
		/// </summary>
		public static ArrayList services = new ArrayList();
		public static string service_url = "http://www.newsservice.example/";
		public static string download_folder;
		public static string queue_folder;
		public static int max_issues_to_store = 10;
		public static int max_issues_at_once = 5;
		public static bool update_on_start = false;
		public static bool auto_update = false;
		public static int auto_update_minutes = 120;
		public static bool allow_automatic_GPRS = false;
		public static string my_country = null;

		/// <summary>
		/// This folder is fixed and, unlike the folders below, is not stored in the settings file.
		/// </summary>
		static string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AlvaLin");
		/// <summary>
		/// Stays null until init reads it or GetClientNumber makes it; flush omits it while it is
		/// null.
		/// </summary>
		static string client_number = null;

		private static string SettingsFile()
		{
			return Path.Combine(folder, "options.xml");
		}

		/// <summary>
		/// Loads the saved settings; what is not saved keeps its default. Then makes the download
		/// folder, the queue folder and each service's issues folder.
		/// </summary>
		public static void init()
		{
			// Only the services, the download folder and the queue folder are reset here. Other
			// fields keep what they held, so a second init with no saved value for them leaves the
			// earlier values in place.
			services.Clear();
			download_folder = Path.Combine(folder, "Issues");
			queue_folder = Path.Combine(folder, "Queue");
			if(File.Exists(SettingsFile()))
			{
				XmlDocument xml = new XmlDocument();
				xml.Load(SettingsFile());
				foreach(XmlNode node in xml.DocumentElement.ChildNodes)
				{
					string v = node.InnerText;
					// Unknown element names are skipped. Numbers go through int.Parse, so a bad
					// value throws. Flags are true only for the text "1".
					switch(node.Name)
					{
						case "service_url": service_url = v; break;
						case "download_folder": download_folder = v; break;
						case "queue_folder": queue_folder = v; break;
						case "max_issues_to_store": max_issues_to_store = int.Parse(v); break;
						case "max_issues_at_once": max_issues_at_once = int.Parse(v); break;
						case "update_on_start": update_on_start = v == "1"; break;
						case "auto_update": auto_update = v == "1"; break;
						case "auto_update_minutes": auto_update_minutes = int.Parse(v); break;
						case "allow_automatic_GPRS": allow_automatic_GPRS = v == "1"; break;
						case "my_country": my_country = v; break;
						case "client_number": client_number = v; break;
						case "service":
						{
							Service s = new Service();
							// Each attribute is required: a missing one yields a null attribute,
							// and reading its Value throws.
							s.Name = node.Attributes["name"].Value;
							s.User = node.Attributes["user"].Value;
							s.ActivationNumber = node.Attributes["activation-number"].Value;
							s.Url = node.Attributes["url"].Value;
							services.Add(s);
							break;
						}
					}
				}
			}
			Directory.CreateDirectory(download_folder);
			Directory.CreateDirectory(queue_folder);
			foreach(Service s in services)
				Directory.CreateDirectory(getServiceIssuesFolder(s.Name));
		}

		public static void flush()
		{
			// The settings folder may not exist on the first run, and the writer needs it in order
			// to create the file.
			Directory.CreateDirectory(folder);
			XmlTextWriter w = new XmlTextWriter(SettingsFile(), System.Text.Encoding.UTF8);
			w.Formatting = Formatting.Indented;
			w.WriteStartElement("options");
			w.WriteElementString("service_url", service_url);
			w.WriteElementString("download_folder", download_folder);
			w.WriteElementString("queue_folder", queue_folder);
			w.WriteElementString("max_issues_to_store", max_issues_to_store.ToString());
			w.WriteElementString("max_issues_at_once", max_issues_at_once.ToString());
			w.WriteElementString("update_on_start", update_on_start ? "1" : "0");
			w.WriteElementString("auto_update", auto_update ? "1" : "0");
			w.WriteElementString("auto_update_minutes", auto_update_minutes.ToString());
			w.WriteElementString("allow_automatic_GPRS", allow_automatic_GPRS ? "1" : "0");
			// Null values are left out rather than written empty, so after a reload they are null
			// again instead of "".
			if(my_country != null)
				w.WriteElementString("my_country", my_country);
			if(client_number != null)
				w.WriteElementString("client_number", client_number);
			foreach(Service s in services)
			{
				w.WriteStartElement("service");
				w.WriteAttributeString("name", s.Name);
				w.WriteAttributeString("user", s.User);
				w.WriteAttributeString("activation-number", s.ActivationNumber);
				w.WriteAttributeString("url", s.Url);
				w.WriteEndElement();
			}
			w.WriteEndElement();
			w.Close();
		}

		public static string getVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
		}

		/// <summary>
		/// Made on the first call and saved, so the service always sees the same client.
		/// </summary>
		public static string GetClientNumber()
		{
			if(client_number == null)
			{
				// Format "N" gives 32 hex digits with no hyphens, upper-cased here.
				client_number = Guid.NewGuid().ToString("N").ToUpper();
				// The number is saved at once so the same one is sent on the next run. This also
				// writes every other current setting.
				flush();
			}
			return client_number;
		}

		public static string getServiceIssuesFolder(string name)
		{
			// Relies on init having set download_folder; it is null before init runs.
			return Path.Combine(download_folder, name);
		}
	}
}
