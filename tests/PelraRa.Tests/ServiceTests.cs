/*
 * Tests that sign in, sign out and order titles against a news service. NewsService runs the
 * service in a process of its own for each test, inside using, so the process is killed at the
 * end. Forms are driven the same way as in the other tests. Asserts then post requests straight to
 * the service to check what the program left there: error code 0 for a valid activation number,
 * 203 for a deauthorized one. Choose opens a title's dialog in the order window, sets its two
 * check boxes and confirms; Apply or closing the window then sends the choice.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Xunit;
using PelraRa;

namespace PelraRa.Tests
{
	/// <summary>
	/// Authorizing, deauthorizing and ordering against the news service's stand-in.
	/// </summary>
	public class ServiceTests
	{
		/// <summary>
		/// Fills the three fields and presses OK. The tests call it again on the same form after a
		/// refusal.
		/// </summary>
		static void SignIn(Form f, string logon, string password, string computer)
		{
			((TextBox)Ui.Get(f, "tbLogon")).Text = logon;
			((TextBox)Ui.Get(f, "tbPassword")).Text = password;
			((TextBox)Ui.Get(f, "tbComputer")).Text = computer;
			Ui.Click(f, "menuOK");
		}

		/// <summary>
		/// Joins the texts of menu items, or ToString of other items, each followed by ";".
		/// </summary>
		static string Items(IList items)
		{
			string all = "";
			foreach (object o in items)
				all += (o is MenuItem ? ((MenuItem)o).Text : o.ToString()) + ";";
			return all;
		}

		[Fact]
		public void First_start_authorizes_a_service_after_refusing_a_wrong_password_and_an_empty_logon()
		{
			using (NewsService ns = new NewsService())
			{
				ns.Home();
				ArrayList errors = new ArrayList();
				string services = null, online = null;
				Ui.When("AuthorizationForm", delegate(Form f)
				{
					// The wrong password and the empty logon each raise one error box, answered OK
					// in order; the third try succeeds.
					SignIn(f, "reader", "wrong", "pda");
					SignIn(f, "", "reader-pass", "pda");
					SignIn(f, "reader", "reader-pass", "pda");
				});
				Ui.Answer(errors, DialogResult.OK);
				Ui.Answer(errors, DialogResult.OK);
				Ui.When("AlvaLin", delegate(Form f)
				{
					services = Items(((ComboBox)Ui.Get(f, "cbService")).Items);
					online = Items(((MenuItem)Ui.Get(f, "menuOnLine")).MenuItems);
					f.Close();
				});
				Ui.Run(Ui.Main);

				Assert.Equal(new object[] { "Wrong logon or password.", "Authentication information is required." }, errors.ToArray());
				Assert.Equal("News Service;", services);
				Assert.Equal("News Service;", online);
				Options.init();
				Service s = (Service)Assert.Single(Options.services);
				Assert.Equal("reader", s.User);
				// The stored URL is the service's own, without the trailing slash.
				Assert.Equal(ns.Url.TrimEnd('/'), s.Url);
				Assert.Contains("<error-code>0</error-code>", ns.Post("get-titles", s, ""));
			}
		}

		[Fact]
		public void Options_authorizes_a_new_service_and_deauthorizes_the_chosen_one()
		{
			using (NewsService ns = new NewsService())
			{
				Service first = ns.HomeWithService("pda");
				string listed = null, after = null, online = null;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuOptions");
					online = Items(((MenuItem)Ui.Get(f, "menuOnLine")).MenuItems);
					f.Close();
				});
				Ui.When("OptionsForm", delegate(Form f)
				{
					ListBox list = (ListBox)Ui.Get(f, "listServices");
					// menuAuthorize opens an AuthorizationForm, and the first such handler signs
					// in as a second computer, so two services are listed. Deauthorizing row 0
					// then leaves one.
					Ui.Click(f, "menuAuthorize");
					listed = Items(list.Items);
					list.SelectedIndex = 0;
					Ui.Click(f, "menuDeauthorize");
					after = Items(list.Items);
					f.Close();
				});
				Ui.When("AuthorizationForm", delegate(Form f) { SignIn(f, "reader", "reader-pass", "second-pda"); });
				// A further AuthorizationForm, if one opens, is confirmed as it stands.
				Ui.When("AuthorizationForm", delegate(Form f) { Ui.Click(f, "menuOK"); });
				Ui.Run(Ui.Main);

				Assert.Equal("News Service;News Service;", listed);
				Assert.Equal("News Service;", after);
				Assert.Equal("News Service;", online);
				Options.init();
				Service left = (Service)Assert.Single(Options.services);
				// The service left is the new one: its activation number differs, and the removed
				// one's number now gets 203.
				Assert.NotEqual(first.ActivationNumber, left.ActivationNumber);
				Assert.Contains("<error-code>203</error-code>", ns.Post("get-titles", first, ""));
				Assert.Contains("<error-code>0</error-code>", ns.Post("get-titles", left, ""));
			}
		}

		static void Choose(Form f, int row, bool automatic, bool latest)
		{
			// Each title takes two controls in the list, so row n's label is at index 2n.
			Control label = ((Panel)Ui.Get(f, "pMainScroll")).Controls[row * 2];
			Ui.Call(f, "pb_OnClick", label, EventArgs.Empty);
			Assert.True(((Panel)Ui.Get(f, "pDialog")).Visible);
			((CheckBox)Ui.Get(f, "cbAutomatic")).Checked = automatic;
			((CheckBox)Ui.Get(f, "cbLatest")).Checked = latest;
			Ui.Call(f, "bOK_Click", null, EventArgs.Empty);
		}

		[Fact]
		public void Order_subscribes_on_Apply_and_orders_the_latest_issue_on_close_which_then_downloads()
		{
			using (NewsService ns = new NewsService())
			{
				Service s = ns.HomeWithService("pda");
				ArrayList said = new ArrayList();
				string countries = null, titles = null;
				ArrayList rows = null;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuOrder");
					Ui.WaitForUpdate(f);
					rows = MainWindowTests.Rows(f);
					f.Close();
				});
				Ui.When("SubscriptionForm", delegate(Form f)
				{
					countries = Items(((ComboBox)Ui.Get(f, "cbCountry")).Items);
					foreach (Control c in ((Panel)Ui.Get(f, "pMainScroll")).Controls)
						if (c is ClickableLabel)
							titles += c.Text + ";";
					// Row 0 (Daily Courier) is set to automatic and sent with menuUpdate. Row 1
					// (Evening Post) asks for its latest issue, which is sent when the form
					// closes. The two messages are answered OK in that order.
					Choose(f, 0, true, false);
					Ui.Click(f, "menuUpdate");
					Choose(f, 1, false, true);
					f.Close();
				});
				Ui.Answer(said, DialogResult.OK);
				Ui.Answer(said, DialogResult.OK);
				Ui.Run(Ui.Main);

				Assert.Equal("Norway;Sweden;", countries);
				Assert.Equal("Daily Courier;Evening Post;", titles);
				Assert.Equal(new object[] { "1 new title subscribed.\n\r", "1 latest issues requested.\n\r" }, said.ToArray());
				// The reply may quote the cid with either mark, so single quotes are turned into
				// double ones before matching.
				Assert.Contains("cid=\"DAILY\" title=\"Daily Courier\" country=\"Norway\" subscribed='1'", ns.Post("get-titles", s, "").Replace("'DAILY'", "\"DAILY\""));
				// After the update, only the ordered latest issue, Evening Post, is listed.
				Assert.Equal(new object[] { "Evening Post 02-Dec-26" }, rows.ToArray());
			}
		}

		[Fact]
		public void Cancel_drops_the_changes_made_in_the_order_window()
		{
			using (NewsService ns = new NewsService())
			{
				Service s = ns.HomeWithService("pda");
				Ui.When("AlvaLin", delegate(Form f)
				{
					// Opens the order window through pbServiceParams_Click instead of menuOrder.
					Ui.Call(f, "pbServiceParams_Click", null, EventArgs.Empty);
					f.Close();
				});
				Ui.When("SubscriptionForm", delegate(Form f)
				{
					Choose(f, 0, true, true);
					// Closing with menuClose after Choose must send neither the subscription nor
					// the order, so no title is subscribed and no message is waiting.
					Ui.Click(f, "menuClose");
				});
				Ui.Run(Ui.Main);

				Assert.DoesNotContain("subscribed='1'", ns.Post("get-titles", s, ""));
				Assert.DoesNotContain("<message", ns.Post("get-messages", s, ""));
			}
		}

		[Fact]
		public void An_order_sent_on_Apply_still_starts_the_update_after_a_later_send_on_close()
		{
			using (NewsService ns = new NewsService())
			{
				ns.HomeWithService("pda");
				ArrayList said = new ArrayList();
				ArrayList rows = null;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuOrder");
					Ui.WaitForUpdate(f);
					rows = MainWindowTests.Rows(f);
					f.Close();
				});
				Ui.When("SubscriptionForm", delegate(Form f)
				{
					// The reverse of the order test: the latest issue is sent on Apply and the
					// subscription on close. The update must still download Daily Courier.
					Choose(f, 0, false, true);
					Ui.Click(f, "menuUpdate");
					Choose(f, 1, true, false);
					f.Close();
				});
				Ui.Answer(said, DialogResult.OK);
				Ui.Answer(said, DialogResult.OK);
				Ui.Run(Ui.Main);

				Assert.Equal(new object[] { "1 latest issues requested.\n\r", "1 new title subscribed.\n\r" }, said.ToArray());
				Assert.Equal(new object[] { "Daily Courier 02-Dec-26" }, rows.ToArray());
			}
		}

		[Fact]
		public void The_order_window_shows_each_title_whole_in_a_list_across_the_form()
		{
			using (NewsService ns = new NewsService())
			{
				ns.HomeWithService("pda");
				bool whole = true, across = false;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuOrder");
					f.Close();
				});
				Ui.When("SubscriptionForm", delegate(Form f)
				{
					Panel list = (Panel)Ui.Get(f, "pMain");
					Panel rows = (Panel)Ui.Get(f, "pMainScroll");
					foreach (Control c in rows.Controls)
						if (c is ClickableLabel)
						{
							// The right edge a label's text may reach: the label's own right, or
							// the rows panel's width if smaller, shifted by the panel's left, and
							// no further than the list. For example, with label right 300, rows
							// width 240 at left 0 and a list 230 wide, the text must end by 230.
							int right = Math.Min(Math.Min(c.Right, rows.Width) + rows.Left, list.Width);
							whole &= rows.Left + c.Left + c.CreateGraphics().MeasureString(c.Text, c.Font).Width <= right;
						}
					// The list and the scroll bar together must span at least the form's client
					// width.
					across = list.Width + ((VScrollBar)Ui.Get(f, "sb")).Width >= f.ClientSize.Width;
					Choose(f, 1, false, false);
					f.Close();
				});
				Ui.Run(Ui.Main);

				Assert.True(whole);
				Assert.True(across);
			}
		}

		/// <summary>
		/// How many dark pixels, such as those of its text, a control draws inside its frame.
		/// </summary>
		static int Ink(Control c)
		{
			Bitmap b = new Bitmap(c.Width, c.Height);
			c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
			int dark = 0;
			// Skips a 4-pixel border so frame lines do not count. A pixel is dark when R+G+B <
			// 300, so black (0) counts and gray 128,128,128 (384) does not. A control 8 pixels or
			// less on a side gives 0.
			for (int x = 4; x < c.Width - 4; x++)
				for (int y = 4; y < c.Height - 4; y++)
				{
					Color p = b.GetPixel(x, y);
					if (p.R + p.G + p.B < 300)
						dark++;
				}
			return dark;
		}

		[Fact]
		public void The_title_dialog_and_the_download_folder_button_show_their_text_inside_their_panels()
		{
			using (NewsService ns = new NewsService())
			{
				ns.HomeWithService("pda");
				ArrayList blank = new ArrayList();
				bool inside = true;
				Ui.When("AlvaLin", delegate(Form f)
				{
					Ui.Click(f, "menuOrder");
					Ui.Click(f, "menuOptions");
					f.Close();
				});
				Ui.When("SubscriptionForm", delegate(Form f)
				{
					// Opens the first title's dialog. Each of its controls must lie inside the
					// dialog's client area, and each button must draw some ink.
					Ui.Call(f, "pb_OnClick", ((Panel)Ui.Get(f, "pMainScroll")).Controls[0], EventArgs.Empty);
					Panel dialog = (Panel)Ui.Get(f, "pDialogInside");
					foreach (Control c in dialog.Controls)
					{
						inside &= dialog.ClientRectangle.Contains(c.Bounds);
						if (c is Button && Ink(c) == 0)
							blank.Add(c.Text);
					}
					Ui.Call(f, "bCancel_Click", null, EventArgs.Empty);
					f.Close();
				});
				Ui.When("OptionsForm", delegate(Form f)
				{
					((TabControl)Ui.Get(f, "tab")).SelectedIndex = 1;
					// Lets the newly selected tab lay out and paint before bDLF is drawn.
					Application.DoEvents();
					if (Ink((Button)Ui.Get(f, "bDLF")) == 0)
						blank.Add("...");
					f.Close();
				});
				Ui.Run(Ui.Main);

				Assert.Empty(blank);
				Assert.True(inside);
			}
		}
	}
}
