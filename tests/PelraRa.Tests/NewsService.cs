using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using PelraRa;

namespace PelraRa.Tests
{
	/// <summary>
	/// Runs the news service's stand-in (stubs/newsservice) on a free port for one test.
	/// </summary>
	public class NewsService : IDisposable
	{
		Process process;
		public string Url;

		public NewsService() : this("") { }

		public NewsService(string args)
		{
			string root = Path.GetDirectoryName(typeof(NewsService).Assembly.Location);
			while (!Directory.Exists(Path.Combine(root, "stubs")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			ProcessStartInfo psi = new ProcessStartInfo("sh", "-c 'exec python3 stubs/newsservice/server.py --port 0 " + args + " 2>/dev/null'");
			psi.WorkingDirectory = root;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			process = Process.Start(psi);
			Url = process.StandardOutput.ReadLine().Substring("listening on ".Length);
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
		}

		/// <summary>
		/// Sends a request of the given type as the program does, with the given children.
		/// </summary>
		public string Post(string type, string authentication, string children)
		{
			WebClient web = new WebClient();
			return web.UploadString(Url, "<nd version='1.0'><request type='" + type + "' id='0'><authentication>" +
				authentication + "</authentication>" + children + "</request></nd>");
		}

		public string Post(string type, Service s, string children)
		{
			return Post(type, "<client-number>" + Options.GetClientNumber() + "</client-number><activation-number>" + s.ActivationNumber + "</activation-number>", children);
		}

		public void Publish(string cid)
		{
			new WebClient().DownloadString(Url + "publish?cid=" + cid);
		}

		public byte[] IssueFile(string name)
		{
			WebClient web = new WebClient();
			web.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("reader:{CLIENT-APP-KEY}")));
			return web.DownloadData(Url + "issues/" + name);
		}

		/// <summary>
		/// A fresh settings folder pointed at this service, with no service authorized.
		/// </summary>
		public void Home()
		{
			Ui.NewHome();
			Options.init();
			Options.service_url = Url;
			Options.flush();
		}

		/// <summary>
		/// As Home, with the service authorized for this client as AuthorizationForm does it.
		/// </summary>
		public Service HomeWithService(string computer)
		{
			Home();
			string reply = Post("authorize", "<client-number>" + Options.GetClientNumber() + "</client-number><logon>reader</logon><password>reader-pass</password><computer-name>" + computer + "</computer-name>", "");
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.LoadXml(reply);
			Service s = new Service();
			s.User = "reader";
			s.Name = doc.DocumentElement["response"]["name"].InnerText;
			s.Url = doc.DocumentElement["response"]["url"].InnerText;
			s.ActivationNumber = doc.DocumentElement["response"]["activation-number"].InnerText;
			Options.services.Add(s);
			Options.flush();
			return s;
		}
	}
}
