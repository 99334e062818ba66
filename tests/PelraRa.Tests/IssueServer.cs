using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PelraRa.Tests
{
	/// <summary>
	/// Serves one issue file on 127.0.0.1 as the news service's file host does, with HEAD and
	/// ranged GET, and can hold its answers back or make GETs fail.
	/// </summary>
	public class IssueServer : IDisposable
	{
		HttpListener listener = new HttpListener();
		byte[] body;
		public string Url;
		/// <summary>
		/// How many of the next GETs answer 500 after the HEAD succeeded.
		/// </summary>
		public int FailingGets;
		/// <summary>
		/// The Range header of each GET, "" when there was none.
		/// </summary>
		public ArrayList Ranges = new ArrayList();
		/// <summary>
		/// Answers wait until this is set.
		/// </summary>
		public ManualResetEvent Go = new ManualResetEvent(true);

		public IssueServer(byte[] body)
		{
			this.body = body;
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			Thread t = new Thread(new ThreadStart(Serve));
			t.IsBackground = true;
			t.Start();
		}

		void Serve()
		{
			try
			{
				while (true)
					Answer(listener.GetContext());
			}
			catch (Exception) { }
		}

		void Answer(HttpListenerContext c)
		{
			Go.WaitOne();
			HttpListenerResponse r = c.Response;
			int from = 0;
			if (c.Request.HttpMethod == "GET")
			{
				string range = c.Request.Headers["Range"];
				Ranges.Add(range == null ? "" : range);
				if (FailingGets > 0)
				{
					FailingGets--;
					r.StatusCode = 500;
					r.Close();
					return;
				}
				if (range != null)
				{
					from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
					r.StatusCode = 206;
					r.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
				}
			}
			r.ContentLength64 = body.Length - from;
			if (c.Request.HttpMethod == "GET")
				r.OutputStream.Write(body, from, body.Length - from);
			r.Close();
		}

		public void Dispose()
		{
			Go.Set();
			listener.Close();
		}
	}
}
