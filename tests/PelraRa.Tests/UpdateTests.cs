/*
 * Drives whole update runs of the main window against a local news service and, where issues are
 * fetched by URL, a separate issue server. Each test orders subscriptions or writes queued
 * messages, registers steps with Ui.When for the windows it expects, and starts the program with
 * Ui.Run(Ui.Main). A step clicks menus or calls handlers, waits with Ui.WaitForUpdate or
 * WaitForDownloading, records what it sees into locals and usually closes the main window. The
 * assertions run after Ui.Run returns, back on the test thread, against those locals, the files on
 * disk and the service.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Xunit;
using PelraRa;

namespace PelraRa.Tests
{
	/// <summary>
	/// Update runs against the news service's stand-in.
	/// </summary>
	public class UpdateTests
	{
		/// <summary>
		/// The action is appended straight after the cid's closing quote, so a non-empty one must
		/// start with a space. An empty action asks for the latest issue at once: Order(ns, s,
		/// "EVENING", "") posts &lt;newspaper cid='EVENING' send-latest-issue='1'/&gt;, while "
		/// action='subscribe'" sends send-latest-issue='0'.
		/// </summary>
		static string Order(NewsService ns, Service s, string cid, string action)
		{
			return ns.Post("change-subscription", s, "<newspaper cid='" + cid + "'" + action + " send-latest-issue='" + (action == "" ? "1" : "0") + "'/>");
		}

		[Fact]
		public void Update_queues_deletes_and_downloads_each_message_resuming_a_partial_file()
		{
			using (NewsService ns = new NewsService())
			{
				Service s = ns.HomeWithService("pda");
				// DAILY is subscribed without its latest issue, so its issue only reaches the run
				// through the Publish call that follows.
				Order(ns, s, "DAILY", " action='subscribe'");
				ns.Publish("DAILY");
				Order(ns, s, "EVENING", "");
				string folder = Options.getServiceIssuesFolder(s.Name);
				byte[] evening = ns.IssueFile("EVENING-20261202.npf");
				string part = Path.Combine(folder, "Evening Post 02-Dec-26.npf.part");
				// what is already there is kept and only the rest is asked for: a stand-in head shows it
				byte[] head = new byte[100];
				Directory.CreateDirectory(folder);
				File.WriteAllBytes(part, head);
				bool kept_awake = false, asleep_after = false;
				ArrayList rows = null;
				string status = null;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuUpdate");
					// Read right after the click, while the run is going, and read again below
					// once WaitForUpdate has seen INIT.
					kept_awake = ((Timer)Ui.Get(f, "timerKeepPower")).Enabled;
					Ui.WaitForUpdate(f);
					asleep_after = !((Timer)Ui.Get(f, "timerKeepPower")).Enabled;
					status = ((Label)Ui.Get(f, "lStatus")).Text;
					rows = MainWindowTests.Rows(f);
					f.Close();
				});
				Ui.Run(Ui.Main);

				Assert.True(kept_awake);
				Assert.True(asleep_after);
				Assert.Equal("Done", status);
				Assert.Contains("Daily Courier 03-Dec-26", rows.ToArray());
				Assert.Contains("Evening Post 02-Dec-26", rows.ToArray());
				// The expected file is the Evening issue with its first 100 bytes cleared, which
				// only matches if the 100 zero bytes on disk were kept and the download started at
				// byte 100.
				byte[] resumed = (byte[])evening.Clone();
				Array.Clear(resumed, 0, 100);
				Assert.Equal(resumed, File.ReadAllBytes(Path.Combine(folder, "Evening Post 02-Dec-26.npf")));
				Assert.False(File.Exists(part));
				Assert.True(new MobileNewspaperFile().Open(Path.Combine(folder, "Daily Courier 03-Dec-26.npf"), false));
				// An empty queue folder and no <message element on the service show that handled
				// messages were dropped on both sides.
				Assert.Empty(Directory.GetFiles(Options.queue_folder));
				Assert.DoesNotContain("<message", ns.Post("get-messages", s, ""));
			}
		}

		[Fact]
		public void A_service_that_requires_a_newer_version_stops_the_run_with_its_message()
		{
			// The service is started with an option that makes it demand version 9.0.0.
			using (NewsService ns = new NewsService("--required-version 9.0.0"))
			{
				Service s = ns.HomeWithService("pda");
				Order(ns, s, "EVENING", "");
				string status = null;
				bool shown = false;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuUpdate");
					Ui.WaitForUpdate(f);
					status = ((Label)Ui.Get(f, "lStatus")).Text;
					shown = ((Panel)Ui.Get(f, "pStatus")).Visible;
					f.Close();
				});
				Ui.Run(Ui.Main);

				Assert.Equal("New version of the AlvaLin is required! Please install at least version 9.0.0", status);
				Assert.True(shown);
				// The run stopped before handling messages, so the service still holds its
				// message.
				Assert.Contains("<message", ns.Post("get-messages", s, ""));
			}
		}

		/// <summary>
		/// Starts the program, presses Update and returns the main window's rows once the run
		/// has ended.
		/// </summary>
		static ArrayList Update()
		{
			ArrayList rows = null;
			Ui.When("AlvaLin", delegate(Form f)
			{
				Ui.Click(f, "menuUpdate");
				Ui.WaitForUpdate(f);
				rows = MainWindowTests.Rows(f);
				f.Close();
			});
			Ui.Run(Ui.Main);
			return rows;
		}

		/// <summary>
		/// Queues a message of the Evening Post issue of 02-Dec-26, to be downloaded from url.
		/// </summary>
		static Message Queue(Service s, string url)
		{
			Message m = new Message();
			m.id = 99;
			m.service_name = s.Name;
			m.message_file_name = Path.Combine(Options.queue_folder, "99.xml");
			m.parameters["title"] = "Evening Post";
			m.parameters["issue-id"] = "EVENING20261202000000" + "00011001";
			m.urls.Add(url);
			// Called last so the stored message carries the title, issue-id and URL; a caller that
			// changes urls afterwards calls flush again.
			m.flush();
			return m;
		}

		/// <summary>
		/// Lets the main window's update run until it has asked for the first issue's size.
		/// </summary>
		static void WaitForDownloading(Form main)
		{
			// Tests that reset files.Go wait for this state so they can act while the issue
			// download is still pending.
			Ui.WaitForState(main, "GET_LENGTH_GET_RESPONSE");
		}

		[Fact]
		public void After_a_failed_GET_the_next_Update_resumes_the_partial_file_and_the_issue_opens()
		{
			using (NewsService ns = new NewsService())
			using (IssueServer files = new IssueServer(ns.IssueFile("EVENING-20261202.npf")))
			{
				Service s = ns.HomeWithService("pda");
				Queue(s, files.Url + "EVENING-20261202.npf");
				// Only the first GET fails with status 500, which ends the first run; the second
				// Update retries.
				files.FailingGets = 1;
				string folder = Options.getServiceIssuesFolder(s.Name);
				Directory.CreateDirectory(folder);
				byte[] head = new byte[100];
				// Unlike the zeroed head of the first test, these 100 bytes are the real start of
				// the file, so the resumed file is whole and the viewer can open it.
				Array.Copy(ns.IssueFile("EVENING-20261202.npf"), head, 100);
				File.WriteAllBytes(Path.Combine(folder, "Evening Post 02-Dec-26.npf.part"), head);
				string failed = null, done = null;
				bool opened = false;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuUpdate");
					Ui.WaitForUpdate(f);
					failed = ((Label)Ui.Get(f, "lStatus")).Text;
					Ui.Click(f, "menuUpdate");
					Ui.WaitForUpdate(f);
					done = ((Label)Ui.Get(f, "lStatus")).Text;
					Assert.Equal(new object[] { "Evening Post 02-Dec-26" }, MainWindowTests.Rows(f).ToArray());
					ReaderTests.Read(f);
				});
				// Matched only after the AlvaLin step has been taken off the list, once
				// ReaderTests.Read shows the viewer.
				Ui.When("PageViewer", delegate(Form f)
				{
					opened = true;
					f.Close();
				});
				Ui.Run(Ui.Main);

				Assert.Contains("(500)", failed);
				Assert.Equal("Done", done);
				// Both GETs asked for bytes=100-: the failed attempt left the partial file at 100
				// bytes, so the retry asked from the same offset.
				Assert.Equal(new object[] { "bytes=100-", "bytes=100-" }, files.Ranges.ToArray());
				Assert.True(opened);
			}
		}

		[Fact]
		public void After_an_issue_came_from_its_second_URL_the_next_message_starts_at_its_first()
		{
			using (NewsService ns = new NewsService())
			using (IssueServer files = new IssueServer(ns.IssueFile("EVENING-20261202.npf")))
			{
				Service s = ns.HomeWithService("pda");
				Message m = Queue(s, files.Url + "first/e.npf");
				m.urls.Add(files.Url + "second/e.npf");
				m.flush();
				// With one failing GET, the first URL fails and the issue comes from the second.
				files.FailingGets = 1;
				Order(ns, s, "HERALD", "");
				ArrayList rows = Update();

				// One request per URL reached the issue server, and Herald's issue still downloads
				// afterwards, as its row shows.
				Assert.Equal(2, files.Ranges.Count);
				Assert.Contains("Evening Post 02-Dec-26", rows.ToArray());
				Assert.Contains("Morning Herald 02-Dec-26", rows.ToArray());
			}
		}

		[Fact]
		public void Abort_during_a_download_leaves_the_rows_waiting_and_Delete_drops_a_queued_message()
		{
			using (NewsService ns = new NewsService())
			using (IssueServer files = new IssueServer(new byte[10]))
			{
				Service s = ns.HomeWithService("pda");
				Message m = Queue(s, files.Url + "e.npf");
				Order(ns, s, "HERALD", "");
				// Reset so the run is still waiting on the issue request when the step acts.
				files.Go.Reset();
				ArrayList asked = new ArrayList();
				string stopped = null;
				ArrayList rows = null;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuUpdate");
					WaitForDownloading(f);
					// The abort puts the status back to INIT at once; Return on row 0 then asks to
					// delete the Evening message, and the Yes answer registered below drops its
					// queue file.
					Ui.Call(f, "pbAbort_Click", null, EventArgs.Empty);
					stopped = Ui.Get(f, "status").ToString();
					Ui.Call(f, "list_SelectIndex", 0);
					Ui.Call(f, "AlvaLin_KeyDown", f, new KeyEventArgs(Keys.Return));
					rows = MainWindowTests.Rows(f);
					f.Close();
				});
				Ui.Answer(asked, DialogResult.Yes);
				Ui.Run(Ui.Main);

				Assert.Equal("INIT", stopped);
				Assert.Equal("Are you sure you DO NOT want to download 'Evening Post' 02-Dec-26 Waiting... ?", asked[0]);
				// Herald keeps Waiting... because the abort came before it was fetched.
				Assert.Equal(new object[] { "Morning Herald 02-Dec-26 Waiting..." }, rows.ToArray());
				Assert.False(File.Exists(m.message_file_name));
			}
		}

		[Fact]
		public void Delete_of_the_issue_being_downloaded_cancels_the_run_and_drops_it_from_the_queue()
		{
			using (NewsService ns = new NewsService())
			using (IssueServer files = new IssueServer(new byte[10]))
			{
				Service s = ns.HomeWithService("pda");
				Message m = Queue(s, files.Url + "e.npf");
				Order(ns, s, "HERALD", "");
				files.Go.Reset();
				ArrayList asked = new ArrayList();
				int queued = -1;
				ArrayList rows = null;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuUpdate");
					WaitForDownloading(f);
					Ui.Call(f, "list_SelectIndex", 0);
					Ui.Call(f, "AlvaLin_KeyDown", f, new KeyEventArgs(Keys.Return));
					queued = ((ListBox)Ui.Get(f, "lQueue")).Items.Count;
					rows = MainWindowTests.Rows(f);
					f.Close();
				});
				// Two boxes come up in turn, and the second asks whether to cancel the download in
				// progress; both get Yes.
				Ui.Answer(asked, DialogResult.Yes);
				Ui.Answer(asked, DialogResult.Yes);
				Ui.Run(Ui.Main);

				Assert.Equal("The message is currently downloading. Do you want to cancel the downloading process ?", asked[1]);
				// One entry is left in lQueue once the Evening message is dropped.
				Assert.Equal(1, queued);
				Assert.Equal(new object[] { "Morning Herald 02-Dec-26 Waiting..." }, rows.ToArray());
				Assert.False(File.Exists(m.message_file_name));
			}
		}

		[Fact]
		public void A_run_queues_no_more_than_the_issues_at_once_and_drops_the_oldest()
		{
			using (NewsService ns = new NewsService())
			{
				Service s = ns.HomeWithService("pda");
				Order(ns, s, "EVENING", "");
				Order(ns, s, "HERALD", "");
				// Flushed so the program started by Ui.Main reads the limit of 1; of the two
				// ordered issues only the later one, Herald, is kept.
				Options.max_issues_at_once = 1;
				Options.flush();
				ArrayList rows = Update();

				Assert.Equal(new object[] { "Morning Herald 02-Dec-26" }, rows.ToArray());
				// The dropped Evening message leaves no file in the queue folder.
				Assert.Empty(Directory.GetFiles(Options.queue_folder));
			}
		}

		[Fact]
		public void The_timer_starts_an_update_once_the_interval_has_passed()
		{
			using (NewsService ns = new NewsService())
			{
				Service s = ns.HomeWithService("pda");
				Order(ns, s, "HERALD", "");
				Options.auto_update = true;
				Options.auto_update_minutes = 5;
				Options.flush();
				bool early = true;
				ArrayList rows = null;
				Ui.When("AlvaLin", delegate(Form f)
				{
					// With list_update untouched, this tick leaves the status at INIT.
					Ui.Call(f, "timerUpdate_Tick", null, EventArgs.Empty);
					early = Ui.Get(f, "status").ToString() != "INIT";
					// Six minutes ago is past the 5-minute interval, so the next tick starts an
					// update.
					typeof(AlvaLin).GetField("list_update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(f, DateTime.Now.AddMinutes(-6));
					Ui.Call(f, "timerUpdate_Tick", null, EventArgs.Empty);
					Ui.WaitForUpdate(f);
					rows = MainWindowTests.Rows(f);
					f.Close();
				});
				Ui.Run(Ui.Main);

				Assert.False(early);
				Assert.Equal(new object[] { "Morning Herald 02-Dec-26" }, rows.ToArray());
			}
		}
	}
}
