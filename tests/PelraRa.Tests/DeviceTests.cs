using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;
using PelraRa;

namespace PelraRa.Tests
{
	/// <summary>
	/// The jobs that go through the device calls, answered by the stand-in in stubs/coredll.
	/// </summary>
	public class DeviceTests
	{
		const string IssueId = "D1202612010000000003" + "1001";

		static string ProcessLog()
		{
			string log = Path.Combine(Path.GetTempPath(), "alvalin-processes-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("ALVALIN_PROCESS_LOG", log);
			return log;
		}

		static string[] Started(string log)
		{
			return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
		}

		[Fact]
		public void Voice_Online_and_both_speech_buttons_hand_the_player_and_browser_their_addresses()
		{
			string folder = MainWindowTests.HomeWithService();
			IssueFile.Make(Path.Combine(folder, "Daily 01-Dec-26.npfr"), "D1", "01/12/2026", "Daily", "muddy");
			string log = ProcessLog();
			Ui.When("AlvaLin", delegate(Form f)
			{
				Ui.Call(f, "list_SelectIndex", 0);
				ItemControl item = (ItemControl)((Panel)Ui.Get(f, "pMainScroll")).Controls[0];
				Rectangle voice = item.GetActionRect(1);
				Ui.Call(f, "Item_MouseDown", item, new MouseEventArgs(MouseButtons.Left, 1, voice.X + 1, voice.Y + 1, 0));
				((MenuItem)Ui.Get(f, "menuOnLine")).MenuItems[0].PerformClick();
				Rectangle read = item.GetActionRect(0);
				Ui.Call(f, "Item_MouseDown", item, new MouseEventArgs(MouseButtons.Left, 1, read.X + 1, read.Y + 1, 0));
				f.Close();
			});
			Ui.When("PageViewer", delegate(Form f)
			{
				PageControl page = (PageControl)Ui.Get(f, "page");
				Ui.Call(page, "onMouseDown", page, new MouseEventArgs(MouseButtons.Left, 1, 200 * page.Width / 1000, 200 * page.Width / 1000, 0));
				Ui.Call(f, "pbRadioArticle_Click", null, EventArgs.Empty);
				Ui.Call(f, "onViewArticle_Click", null, EventArgs.Empty);
				f.Close();
			});
			Ui.When("TextViewer", delegate(Form f)
			{
				Ui.Click(f, "menuSpeech");
				f.Close();
			});
			Ui.Run(Ui.Main);

			string speech = "\\windows\\wmplayer.exe http://www.newsservice.example/brarevik/services/mr.ashx?issue=" + IssueId + "&articleId=g-rivers";
			Assert.Equal(new string[] {
				"\\windows\\wmplayer.exe http://127.0.0.1:1/brarevik/services/mr.ashx?issue=" + IssueId,
				"\\windows\\iexplore.exe https://127.0.0.1:1",
				speech, speech }, Started(log));
		}

		/// <summary>
		/// Starts with "Update on start", timed updates and cellular updates not allowed, over the
		/// adapter given; says whether an update ran at start (it shows the status panel) and
		/// whether one started when the timer ticked.
		/// </summary>
		static string UpdatesOver(string adapter)
		{
			MainWindowTests.HomeWithService();
			Options.update_on_start = Options.auto_update = true;
			Options.auto_update_minutes = 5;
			Options.service_url = "http://127.0.0.1:1/";
			Options.flush();
			Environment.SetEnvironmentVariable("ALVALIN_ADAPTER", adapter);
			string ran = "";
			Ui.When("AlvaLin", delegate(Form f)
			{
				ran += ((Panel)Ui.Get(f, "pStatus")).Visible ? "start " : "";
				Ui.WaitForUpdate(f);
				typeof(AlvaLin).GetField("list_update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(f, DateTime.Now.AddMinutes(-6));
				Ui.Call(f, "timerUpdate_Tick", null, EventArgs.Empty);
				// A run started by the tick stamps list_update; one that fails at once is back at INIT already.
				ran += (DateTime)Ui.Get(f, "list_update") > DateTime.Now.AddMinutes(-1) ? "timer" : "";
				Ui.WaitForUpdate(f);
				f.Close();
			});
			try { Ui.Run(Ui.Main); }
			finally { Environment.SetEnvironmentVariable("ALVALIN_ADAPTER", null); }
			return ran;
		}

		[Fact]
		public void Without_cellular_updates_the_updates_on_start_and_by_the_timer_run_over_Ethernet_only()
		{
			Assert.Equal("start timer", UpdatesOver("ethernet"));
			Assert.Equal("", UpdatesOver("cellular"));
		}
	}
}
