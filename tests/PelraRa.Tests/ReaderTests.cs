/*
 * Tests of reading a stored issue: the page viewer with its sections, article menu, taps, zoom and
 * scrolling; the article text viewer; and the page count of MobileNewspaperFile. Most tests write
 * one issue from IssueFile.Layout, or from a variant made by string replacement. They open it from
 * the main window's first row, through Read or a click on the row's action, and act on the
 * PageViewer and TextViewer forms in handlers queued by form name. Layout coordinates are 1000
 * units across, while the page images are 500 pixels wide, so taps are scaled before they are
 * sent.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using PelraRa;

namespace PelraRa.Tests
{
	public class ReaderTests
	{
		/// <summary>
		/// Joins the text of each piece the viewer has laid out, with "[image]" after any piece
		/// that holds an image, so asserts can look for words in reading order.
		/// </summary>
		static string Texts(ViewerControl viewer)
		{
			string all = "";
			foreach (object p in (ArrayList)Ui.Get(viewer, "pieces"))
				all += Ui.Get(p, "text") + (Ui.Get(p, "image") != null ? "[image]" : "") + " ";
			return all;
		}

		[Fact]
		public void Read_marks_the_issue_read_and_shows_its_pages_articles_and_article_text()
		{
			string folder = MainWindowTests.HomeWithService();
			string file = Path.Combine(folder, "Daily 01-Dec-26.npf");
			IssueFile.Make(file, "D1", "01/12/2026", "Daily", "muddy");
			string title = null, sections = null, panel = null, articles = null, text = null, after_next = null;
			bool highlighted = false, zoomed = false, scrolled = false;
			Ui.When("AlvaLin", delegate(Form f)
			{
				// Selects the first row and presses 1 pixel inside its action 0 rect. This opens
				// the issue and renames its file to .npfr.
				Ui.Call(f, "list_SelectIndex", 0);
				ItemControl item = (ItemControl)((Panel)Ui.Get(f, "pMainScroll")).Controls[0];
				Rectangle read = item.GetActionRect(0);
				Ui.Call(f, "Item_MouseDown", item, new MouseEventArgs(MouseButtons.Left, 1, read.X + 1, read.Y + 1, 0));
				f.Close();
			});
			Ui.When("PageViewer", delegate(Form f)
			{
				title = f.Text;
				// Each section entry reads as "item text:first child text", for example "Front
				// News:Front".
				foreach (MenuItem section in ((MenuItem)Ui.Get(f, "menuPage")).MenuItems)
					sections += section.Text + ":" + section.MenuItems[0].Text + ";";
				PageControl page = (PageControl)Ui.Get(f, "page");
				Assert.NotNull(page.image);
				// the first article's text region, 100 100 400 300 of a page 1000 wide
				int x = 200 * page.Width / 1000, y = 200 * page.Width / 1000;
				Ui.Call(page, "onMouseDown", page, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
				highlighted = page.selected_regions.Count == 2;
				panel = ((Label)Ui.Get(f, "lArticleTitle")).Text;
				foreach (MenuItem mi in ((MenuItem)Ui.Get(f, "menuArticles")).MenuItems)
					articles += mi.Text + ";";
				// Opens the TextViewer. Its handler collects the title line, the annotation, the
				// text with the word "muddy", and an image piece from the Image region.
				Ui.Call(f, "onViewArticle_Click", null, EventArgs.Empty);
				Ui.Call(f, "tbZoom_Click", null, EventArgs.Empty);
				zoomed = page.zoom_mode;
				// Zoom is on, so scrolling down must leave a positive y_offset. tbRight then moves
				// to page 2, "2 Back".
				page.ScrollDown();
				scrolled = page.y_offset > 0;
				Ui.Call(f, "tbRight_Click", null, EventArgs.Empty);
				after_next = ((MenuItem)Ui.Get(f, "menuPage")).Text;
				f.Close();
			});
			Ui.When("TextViewer", delegate(Form f)
			{
				text = Texts((ViewerControl)Ui.Get(f, "viewer"));
				Ui.Click(f, "menuClose");
			});
			Ui.Run(Ui.Main);

			Assert.True(File.Exists(file + "r"));
			Assert.Equal("Daily", title);
			Assert.Equal("Front News:Front;Back Sport:Back;", sections);
			Assert.True(highlighted);
			Assert.Equal("Rivers rise...", panel);
			Assert.Equal("Rivers rise;", articles);
			Assert.Contains("Rivers rise After the rain By A. Writer", text);
			Assert.Contains("Water everywhere The muddy rivers rose overnight.", text);
			Assert.Contains("[image]", text);
			Assert.True(zoomed);
			Assert.True(scrolled);
			Assert.Equal("2 Back", after_next);
		}

		/// <summary>
		/// The issue with a second article on the first page, with no image and no region id,
		/// right under the first one's text (100 400 400 100), and a region whose rect does not
		/// parse.
		/// </summary>
		static string Roads = IssueFile.Layout.Replace("</articles>", "<article title='Roads close' subtitle='' subsection='' byline='' dateline='' copyright=''>" +
			"<regions><region page='1' rect='100 400 400 100' guid='' role='Text'/><region page='1' rect='100 500 400 x' guid='g-roads' role='Text'/></regions>" +
			"<text>Roads shut.</text></article></articles>");

		/// <summary>
		/// Reads the first row's issue and closes the main window behind its viewer.
		/// </summary>
		public static void Read(Form main)
		{
			// Selects row 0 and presses Return, as a user would, before closing the main window.
			Ui.Call(main, "list_SelectIndex", 0);
			Ui.Call(main, "AlvaLin_KeyDown", main, new KeyEventArgs(Keys.Return));
			main.Close();
		}

		[Fact]
		public void The_article_viewer_keeps_room_for_its_menu_shows_the_title_line_and_Close_returns_to_the_page()
		{
			string folder = MainWindowTests.HomeWithService();
			IssueFile.Make(Path.Combine(folder, "Daily 01-Dec-26.npf"), Roads, "D1", "01/12/2026", "Daily", "muddy");
			string menu = null;
			bool room = false, title_seen = false, back = false, speech = true, close = false;
			Ui.When("AlvaLin", Read);
			Ui.When("PageViewer", delegate(Form f)
			{
				((MenuItem)Ui.Get(f, "menuArticles")).MenuItems[1].PerformClick();
				// Clicking the second entry of the articles menu opens Roads close, whose only
				// readable region has no id. After its viewer closes, exactly two forms must be
				// open and the page viewer must be visible.
				back = f.Visible && Application.OpenForms.Count == 2;
				f.Close();
			});
			Ui.When("TextViewer", delegate(Form f)
			{
				foreach (MenuItem mi in f.Menu.MenuItems)
					menu += mi.Text + ";";
				// with no region id there is nothing to speak, but the viewer still closes
				speech = ((MenuItem)Ui.Get(f, "menuSpeech")).Enabled;
				close = ((MenuItem)Ui.Get(f, "menuClose")).Enabled;
				// The frame must be at least a caption plus a menu taller than the client area;
				// otherwise the menu would cover the top of the text.
				room = f.Height - f.ClientSize.Height >= SystemInformation.CaptionHeight + SystemInformation.MenuHeight;
				ViewerControl viewer = (ViewerControl)Ui.Get(f, "viewer");
				// the title's first word, in bold
				Rectangle r = (Rectangle)Ui.Get(((ArrayList)Ui.Get(viewer, "pieces"))[0], "rect");
				// Hit-testing 1 pixel inside the first piece's rect must reach the viewer itself,
				// which shows that nothing covers the title.
				title_seen = f.GetChildAtPoint(new Point(viewer.Left + r.X + 1, viewer.Top + r.Y + 1), GetChildAtPointSkip.Invisible) == viewer;
				Ui.Click(f, "menuClose");
			});
			Ui.Run(Ui.Main);

			Assert.Equal("Close;Speech;", menu);
			Assert.False(speech);
			Assert.True(close);
			Assert.True(room);
			Assert.True(title_seen);
			Assert.True(back);
		}

		[Fact]
		public void A_tap_selects_the_article_drawn_under_it_in_fit_and_in_zoom_mode()
		{
			string folder = MainWindowTests.HomeWithService();
			IssueFile.Make(Path.Combine(folder, "Daily 01-Dec-26.npf"), Roads, "D1", "01/12/2026", "Daily", "muddy");
			string selected = "";
			Ui.When("AlvaLin", Read);
			Ui.When("PageViewer", delegate(Form f)
			{
				PageControl page = (PageControl)Ui.Get(f, "page");
				// Runs once in fit mode and once after tbZoom_Click toggles zoom, so both scales
				// and their scroll offsets are covered.
				for (int zoom = 0; zoom < 2; zoom++)
				{
					// the page is 1000 units wide and its image 500 pixels
					double k = page.image.Width * page.scale / 1000;
					// Across, layout x 300 lies inside both articles. Down, pixel rows 3 above and
					// 3 below layout y 400 straddle the Rivers text region (100..400) and the
					// Roads one (400..500). So the first tap must pick Rivers rise and the second
					// Roads close. With a scale of 1, k is 0.5 and the taps land at x 150 and y
					// 197 and 203, less the offsets.
					foreach (int dy in new int[] { -3, 3 })
					{
						int y = (int)(400 * k) + dy - page.y_offset;
						Ui.Call(page, "onMouseDown", page, new MouseEventArgs(MouseButtons.Left, 1, (int)(300 * k) - page.x_offset, y, 0));
						XmlNode article = ((PageViewer)f).article_node;
						selected += (article == null ? "none" : article.Attributes["title"].Value) + ";";
					}
					Ui.Call(f, "tbZoom_Click", null, EventArgs.Empty);
				}
				f.Close();
			});
			Ui.Run(Ui.Main);

			Assert.Equal("Rivers rise;Roads close;Rivers rise;Roads close;", selected);
		}

		/// <summary>
		/// The issue with no image on its first page and the short, narrow one on its second.
		/// </summary>
		static string Small = IssueFile.Layout.Replace("pages/1.png", "").Replace("pages/2.png", "pages/wide.png");

		[Fact]
		public void Pages_without_an_image_or_smaller_than_the_view_open_and_scroll_no_further_than_their_edges()
		{
			string folder = MainWindowTests.HomeWithService();
			IssueFile.Make(Path.Combine(folder, "Daily 01-Dec-26.npf"), Small, "D1", "01/12/2026", "Daily", "muddy");
			string seen = "";
			Ui.When("AlvaLin", Read);
			Ui.When("PageViewer", delegate(Form f)
			{
				PageViewer viewer = (PageViewer)f;
				PageControl page = (PageControl)Ui.Get(f, "page");
				// Page 1 has no background image, and it must still open in zoom mode with a null
				// image.
				Ui.Call(f, "tbZoom_Click", null, EventArgs.Empty);
				seen += (page.image == null) + ";";
				Ui.Call(f, "tbRight_Click", null, EventArgs.Empty);
				ScrollBar down = (ScrollBar)Ui.Get(page, "vsb"), across = (ScrollBar)Ui.Get(page, "hsb");
				// Page 2's image is 300 x 40, smaller than the view, so Down must leave y_offset
				// and the vertical bar at 0. After zoom toggles again, Right must leave x_offset
				// and the horizontal bar at 0.
				viewer.PageViewer_KeyDown(page, new KeyEventArgs(Keys.Down));
				seen += page.y_offset + "," + down.Value + ";";
				Ui.Call(f, "tbZoom_Click", null, EventArgs.Empty);
				viewer.PageViewer_KeyDown(page, new KeyEventArgs(Keys.Right));
				seen += page.x_offset + "," + across.Value + ";";
				f.Close();
			});
			Ui.Run(Ui.Main);

			Assert.Equal("True;0,0;0,0;", seen);
		}

		[Fact]
		public void An_issue_file_opened_after_another_counts_its_own_pages()
		{
			string folder = MainWindowTests.HomeWithService();
			string two = Path.Combine(folder, "Daily 01-Dec-26.npf"), one = Path.Combine(folder, "Daily 02-Dec-26.npf");
			IssueFile.Make(two, "D1", "01/12/2026", "Daily", "muddy");
			// The second file renames page 2's element, so it has one page. Reusing the same
			// MobileNewspaperFile must give 1, not the first file's 2 carried over.
			IssueFile.Make(one, IssueFile.Layout.Replace("<page number='2'", "<notapage number='2'"), "D1", "02/12/2026", "Daily", "muddy");
			MobileNewspaperFile doc = new MobileNewspaperFile();
			doc.Open(two, false);
			int first = doc.getNumberOfPages();
			doc.Open(one, false);

			Assert.Equal(2, first);
			Assert.Equal(1, doc.getNumberOfPages());
		}
	}
}
