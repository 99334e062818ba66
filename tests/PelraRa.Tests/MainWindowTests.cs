/*
 * Tests of the main window's list, keys and menus, and of what it does at start, each on a fresh
 * settings folder. Each test first writes issue files or queue messages. It then queues handlers
 * by form name with Ui.When and answers for message boxes with Ui.Answer, and runs the program
 * with Ui.Run(Ui.Main). Handlers copy what they need into locals, and the asserts check those
 * after the run. Parallel runs are off for the whole assembly because the tests share the static
 * Options state and the settings folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Xunit;
using PelraRa;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelraRa.Tests
{
	public class MainWindowTests
	{
		/// <summary>
		/// A settings folder with the service "Daily"; returns its issues folder.
		/// </summary>
		public static string HomeWithService()
		{
			Ui.NewHome();
			Options.init();
			Service s = new Service();
			s.Name = "Daily";
			s.User = "reader";
			s.ActivationNumber = "A1";
			s.Url = "https://127.0.0.1:1";
			Options.services.Add(s);
			Options.flush();
			return Options.getServiceIssuesFolder("Daily");
		}

		/// <summary>
		/// Backdates the file's write time by days_old, so each test sets the list order by age
		/// rather than by the order the files were written.
		/// </summary>
		static string Stored(string folder, string name, int days_old)
		{
			string path = Path.Combine(folder, name);
			IssueFile.Make(path, "D1", "01/12/2026", "Daily", "quiet");
			File.SetLastWriteTime(path, DateTime.Now.AddDays(-days_old));
			return path;
		}

		/// <summary>
		/// One "line1 line2" string per row, in the order of the list panel's controls.
		/// </summary>
		public static ArrayList Rows(Form main)
		{
			ArrayList rows = new ArrayList();
			foreach (ItemControl ic in ((Panel)Ui.Get(main, "pMainScroll")).Controls)
				rows.Add(ic.line1 + " " + ic.line2);
			return rows;
		}

		[Fact]
		public void Start_lists_queued_then_stored_issues_newest_first_and_drops_those_above_the_limit()
		{
			string folder = HomeWithService();
			Options.max_issues_to_store = 2;
			Options.flush();
			// With a limit of 2, the three stored issues are 3, 2 and 1 days old. The list keeps
			// the two newest, so the 3-day-old file must be gone from disk. The .npfr file,
			// already read, still counts and is listed under the same name as an unread one.
			string oldest = Stored(folder, "Daily 01-Dec-26.npf", 3);
			Stored(folder, "Daily 02-Dec-26.npfr", 2);
			Stored(folder, "Daily 03-Dec-26.npf", 1);
			// A queued message for the same service, which must be listed first, marked
			// "Waiting...", ahead of the stored issues.
			Message m = new Message();
			m.id = 7;
			m.service_name = "Daily";
			m.message_file_name = Path.Combine(Options.queue_folder, "7.xml");
			m.parameters["title"] = "Evening";
			m.parameters["issue-id"] = "E120261205000000" + "00031001";
			m.urls.Add("http://127.0.0.1:1/e.npf");
			m.flush();

			ArrayList rows = null;
			string menus = "";
			Ui.When("AlvaLin", delegate(Form f)
			{
				rows = Rows(f);
				foreach (MenuItem mi in f.Menu.MenuItems)
					menus += mi.Text + ";";
				f.Close();
			});
			Ui.Run(Ui.Main);

			Assert.Equal("File;Update;", menus);
			Assert.Equal(new string[] { "Evening 05-Dec-26 Waiting...", "Daily 03-Dec-26", "Daily 02-Dec-26" }, rows.ToArray());
			Assert.False(File.Exists(oldest));
		}

		[Fact]
		public void Start_without_a_service_opens_the_authorization_window_over_the_main_one()
		{
			Ui.NewHome();
			Options.init();
			Options.flush();
			string title = null;
			Ui.When("AuthorizationForm", delegate(Form f)
			{
				title = f.Text;
				Ui.Click(f, "menuCancel");
			});
			Ui.When("AlvaLin", delegate(Form f) { f.Close(); });
			Ui.Run(Ui.Main);
			Assert.Equal("Authorization", title);
			Assert.Empty(Options.services);
		}
	
		/// <summary>
		/// Calls the main window's key handler directly, with the form itself as the sender.
		/// </summary>
		static void Key(Form main, Keys k)
		{
			Ui.Call(main, "AlvaLin_KeyDown", main, new KeyEventArgs(k));
		}

		[Fact]
		public void Keys_pick_a_row_and_its_action_and_Delete_asks_before_removing_the_file()
		{
			string folder = HomeWithService();
			// The 01-Dec file is the newer one (2 days old), so it is row 0 and the 02-Dec file is
			// row 1.
			Stored(folder, "Daily 01-Dec-26.npf", 2);
			string second = Stored(folder, "Daily 02-Dec-26.npf", 3);
			ArrayList asked = new ArrayList();
			ArrayList rows = null;
			bool kept_after_no = false, released = true;
			Ui.When("AlvaLin", delegate(Form f)
			{
				// Two Downs select row 1 and Left moves its action to DELETE. The first Return is
				// answered No, so the file stays; the second Return is answered Yes.
				Key(f, Keys.Down);
				Key(f, Keys.Down);
				Key(f, Keys.Left);
				ItemControl item = (ItemControl)((Panel)Ui.Get(f, "pMainScroll")).Controls[1];
				Assert.True(item.selected);
				Assert.Equal((int)FileActions.DELETE, item.actions[item.action_index]);
				Key(f, Keys.Return);
				kept_after_no = File.Exists(second);
				// the refreshed list frees each row it does not keep
				Panel list = (Panel)Ui.Get(f, "pMainScroll");
				ArrayList before = new ArrayList(list.Controls);
				Key(f, Keys.Return);
				rows = Rows(f);
				// A row from before the refresh counts as released only if it is disposed or still
				// in the list.
				foreach (Control row in before)
					released &= row.IsDisposed || list.Controls.Contains(row);
				f.Close();
			});
			// Answers are used in order: No to the first question, Yes to the second.
			Ui.Answer(asked, DialogResult.No);
			Ui.Answer(asked, DialogResult.Yes);
			Ui.Run(Ui.Main);

			Assert.True(kept_after_no);
			Assert.True(released);
			Assert.False(File.Exists(second));
			Assert.Equal("Are you sure you want to delete 'Daily' 02-Dec-26 ?", asked[0]);
			Assert.Equal(new string[] { "Daily 01-Dec-26" }, rows.ToArray());
		}

		[Fact]
		public void About_shows_the_version_and_Exit_ends_the_program()
		{
			HomeWithService();
			ArrayList shown = new ArrayList();
			Ui.When("AlvaLin", delegate(Form f)
			{
				Ui.Click(f, "menuAbout");
				Ui.Click(f, "menuExit");
			});
			// About's message box is answered OK, and its text is kept for the version assert.
			Ui.Answer(shown, DialogResult.OK);
			Ui.Run(Ui.Main);
			Assert.StartsWith("Version: 1.0.0", (string)shown[0]);
		}
	}
}
