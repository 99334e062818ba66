/*
 * Tests of search across stored issues, of its Stop command, and of the settings the Options
 * window saves. Results come from a background thread, so WaitForSearch polls the results form's
 * thread_is_done flag while pumping window messages. SearchResults.p.found is static, so each
 * search test clears it first. The options tests overwrite the Options fields in memory before
 * Options.init, so the asserted values can only come from what the form saved.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using PelraRa;

namespace PelraRa.Tests
{
	public class SearchAndOptionsTests
	{
		static void WaitForSearch(Form results)
		{
			// Pumps messages between polls so the form handles the thread's updates. The last
			// DoEvents, after the flag is set, handles the final ones.
			while (!(bool)Ui.Get(results, "thread_is_done"))
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Application.DoEvents();
		}

		/// <summary>
		/// Queues a SearchQuery handler that types the text and starts the search.
		/// </summary>
		static void Query(string text)
		{
			Ui.When("SearchQuery", delegate(Form f)
			{
				((TextBox)Ui.Get(f, "tbSearch")).Text = text;
				Ui.Click(f, "menuSearch");
			});
		}

		[Fact]
		public void Search_lists_matching_articles_of_every_stored_issue_and_a_link_opens_its_page()
		{
			string folder = MainWindowTests.HomeWithService();
			IssueFile.Make(Path.Combine(folder, "Daily 01-Dec-26.npf"), "D1", "01/12/2026", "Daily", "muddy");
			// The 02-Dec issue is already read (.npfr) and holds "clear", not "muddy".
			IssueFile.Make(Path.Combine(folder, "Daily 02-Dec-26.npfr"), "D1", "02/12/2026", "Daily", "clear");
			SearchResults.p.found.Clear();
			ArrayList links = new ArrayList();
			string first = null, opened_at = null;
			Ui.When("AlvaLin", delegate(Form f)
			{
				Ui.Click(f, "menuSearch");
				f.Close();
			});
			// "MUDDY" must find the lowercase word, so matching ignores case. Only the 01/12/2026
			// issue may appear.
			Query("MUDDY");
			Ui.When("SearchResults", delegate(Form f)
			{
				WaitForSearch(f);
				first = Texts(f);
				Ui.Click(f, "menuNewSearch");
			});
			// "home team" is only in texts/cup.txt, which both issues hold.
			Query("home team");
			Ui.When("SearchResults", delegate(Form f)
			{
				WaitForSearch(f);
				ViewerControl viewer = (ViewerControl)Ui.Get(f, "viewer");
				Rectangle link = Rectangle.Empty;
				// The pieces with link 0 are the words of one result title, "Cup" and "final".
				// link keeps the rect of the last of them, and a click there must open page 2 of
				// the 01-Dec issue and mark it read.
				foreach (object p in (ArrayList)Ui.Get(viewer, "pieces"))
					if ((int)Ui.Get(p, "link") == 0)
					{
						links.Add(Ui.Get(p, "text"));
						link = (Rectangle)Ui.Get(p, "rect");
					}
				Ui.Call(viewer, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, link.X + 1, link.Y + 1, 0));
			});
			Ui.When("PageViewer", delegate(Form f)
			{
				opened_at = ((MenuItem)Ui.Get(f, "menuPage")).Text;
				f.Close();
			});
			Ui.Run(Ui.Main);

			Assert.Contains("Daily 01/12/2026 Rivers rise", first);
			Assert.DoesNotContain("02/12/2026", first);
			Assert.Equal(new string[] { "Cup", "final" }, links.ToArray());
			Assert.Equal("2 Back", opened_at);
			Assert.True(File.Exists(Path.Combine(folder, "Daily 01-Dec-26.npfr")));
		}

		[Fact]
		public void Stop_ends_a_running_search_and_says_so()
		{
			string folder = MainWindowTests.HomeWithService();
			// Twenty issues, each with the cup text, so a search that ran to the end would find 20
			// articles.
			for (int day = 1; day <= 20; day++)
				IssueFile.Make(Path.Combine(folder, "Daily " + day.ToString("00") + "-Dec-26.npf"), "D1", day.ToString("00") + "/12/2026", "Daily", "muddy");
			SearchResults.p.found.Clear();
			string shown = null;
			Ui.When("AlvaLin", delegate(Form f)
			{
				Ui.Click(f, "menuSearch");
				f.Close();
			});
			Ui.When("SearchQuery", delegate(Form f)
			{
				// Stop comes as soon as the search has started
				StopOnceStarted(SearchResults.p.me);
				((TextBox)Ui.Get(f, "tbSearch")).Text = "home team";
				Ui.Click(f, "menuSearch");
			});
			Ui.When("SearchResults", delegate(Form f)
			{
				WaitForSearch(f);
				shown = Texts(f);
				f.Close();
			});
			Ui.Run(Ui.Main);
			Assert.Contains("Aborted by user...", shown);
			// Fewer than 20 found shows that Stop cut the search short.
			Assert.True(SearchResults.p.found.Count < 20);
		}

		/// <summary>
		/// Clicks Stop when the search shows its first article.
		/// </summary>
		static void StopOnceStarted(SearchResults results)
		{
			MenuItem stop = (MenuItem)Ui.Get(results, "menuStop");
			// The hook runs on every Invalidated event of the viewer and checks stop.Enabled each
			// time, so repaints after Stop is disabled click nothing.
			results.viewer.Invalidated += new InvalidateEventHandler(delegate(object sender, InvalidateEventArgs e)
			{
				if (stop.Enabled)
					stop.PerformClick();
			});
		}

		static string Texts(Form f)
		{
			string all = "";
			foreach (object p in (ArrayList)Ui.Get(Ui.Get(f, "viewer"), "pieces"))
				all += Ui.Get(p, "text") + " ";
			return all;
		}

		[Fact]
		public void Options_shows_and_saves_the_download_folder_limits_and_update_settings_for_the_next_start()
		{
			MainWindowTests.HomeWithService();
			string shown = null;
			string parent = Path.GetDirectoryName(Options.download_folder);
			Ui.When("AlvaLin", delegate(Form f)
			{
				Ui.Click(f, "menuOptions");
				f.Close();
			});
			Ui.When("OptionsForm", delegate(Form f)
			{
				// After the reload, the "0" typed for issues at once reads as 5, while 7 and 30
				// are kept as typed.
				shown = ((TextBox)Ui.Get(f, "tbDownloadFolder")).Text;
				((TextBox)Ui.Get(f, "tbMaxIssues")).Text = "7";
				((TextBox)Ui.Get(f, "tbMaxAtOnce")).Text = "0";
				((TextBox)Ui.Get(f, "tbAutoUpdate")).Text = "30";
				// OnClick flips each check box, and both must read true after the reload.
				Ui.Call(Ui.Get(f, "chAutoUpdate"), "OnClick", EventArgs.Empty);
				Ui.Call(Ui.Get(f, "chUpdateOnStart"), "OnClick", EventArgs.Empty);
				((TabControl)Ui.Get(f, "tab")).SelectedIndex = 1;
				((Button)Ui.Get(f, "bDLF")).PerformClick();
				f.Close();
			});
			Ui.When("FolderBrowserForm", delegate(Form f)
			{
				ListBox folders = (ListBox)Ui.Get(f, "listFolders");
				// ".." moves up from the Issues folder shown, and its parent becomes the download
				// folder.
				folders.SelectedIndex = folders.Items.IndexOf("..");
				Ui.Call(f, "listFolders_Click", null, EventArgs.Empty);
				Ui.Click(f, "menuOK");
			});
			Ui.Run(Ui.Main);

			// Zeroes the fields so that Options.init must read them back from the saved file.
			Options.max_issues_to_store = Options.max_issues_at_once = Options.auto_update_minutes = 0;
			Options.auto_update = Options.update_on_start = false;
			Options.init();
			Assert.Equal(Path.Combine(parent, "Issues"), shown);
			Assert.Equal(parent, Options.download_folder);
			Assert.Equal(7, Options.max_issues_to_store);
			Assert.Equal(5, Options.max_issues_at_once);
			Assert.Equal(30, Options.auto_update_minutes);
			Assert.True(Options.auto_update);
			Assert.True(Options.update_on_start);
		}

		[Fact]
		public void Search_matches_an_articles_title_and_each_of_its_text_parts_and_an_empty_query_lists_all()
		{
			string folder = MainWindowTests.HomeWithService();
			// the second article gets a text part before its file
			IssueFile.Make(Path.Combine(folder, "Daily 01-Dec-26.npf"), IssueFile.Layout.Replace("<file>", "<text>Kick-off at noon.</text><file>"), "D1", "01/12/2026", "Daily", "muddy");
			SearchResults.p.found.Clear();
			ArrayList shown = new ArrayList();
			Ui.When("AlvaLin", delegate(Form f)
			{
				Ui.Click(f, "menuSearch");
				f.Close();
			});
			// "RISE" matches the first title, "noon" matches the second article's text part, and
			// "" lists both articles. The third handler closes the results instead of starting a
			// new search.
			foreach (string q in new string[] { "RISE", "noon", "" })
			{
				Query(q);
				Ui.When("SearchResults", delegate(Form f)
				{
					WaitForSearch(f);
					shown.Add(Texts(f));
					if (shown.Count < 3)
						Ui.Click(f, "menuNewSearch");
					else
						f.Close();
				});
			}
			Ui.Run(Ui.Main);

			Assert.Equal("Daily 01/12/2026 Rivers rise", ((string)shown[0]).Trim());
			Assert.Equal("Daily 01/12/2026 Cup final", ((string)shown[1]).Trim());
			Assert.Contains("Rivers rise", (string)shown[2]);
			Assert.Contains("Cup final", (string)shown[2]);
		}

		[Fact]
		public void Options_shows_the_saved_cellular_setting_enabled_by_update_on_start_and_saves_its_change()
		{
			MainWindowTests.HomeWithService();
			// Saved with update on start on, so the cellular box must show checked and enabled;
			// the click then clears it.
			Options.update_on_start = Options.allow_automatic_GPRS = true;
			Options.flush();
			bool shown = false, enabled = false;
			Ui.When("AlvaLin", delegate(Form f)
			{
				Ui.Click(f, "menuOptions");
				f.Close();
			});
			Ui.When("OptionsForm", delegate(Form f)
			{
				CheckBox cellular = (CheckBox)Ui.Get(f, "chAllowGPRS");
				shown = cellular.Checked;
				enabled = cellular.Enabled;
				Ui.Call(cellular, "OnClick", EventArgs.Empty);
				f.Close();
			});
			Ui.Run(Ui.Main);

			// Set back to true, so a false after init can only come from the file.
			Options.allow_automatic_GPRS = true;
			Options.init();
			Assert.True(shown);
			Assert.True(enabled);
			Assert.False(Options.allow_automatic_GPRS);
		}
	}
}
