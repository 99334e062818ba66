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
				Ui.Call(f, "list_SelectIndex", 0);
				ItemControl item = (ItemControl)((Panel)Ui.Get(f, "pMainScroll")).Controls[0];
				Rectangle read = item.GetActionRect(0);
				Ui.Call(f, "Item_MouseDown", item, new MouseEventArgs(MouseButtons.Left, 1, read.X + 1, read.Y + 1, 0));
				f.Close();
			});
			Ui.When("PageViewer", delegate(Form f)
			{
				title = f.Text;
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
				Ui.Call(f, "onViewArticle_Click", null, EventArgs.Empty);
				Ui.Call(f, "tbZoom_Click", null, EventArgs.Empty);
				zoomed = page.zoom_mode;
				page.ScrollDown();
				scrolled = page.y_offset > 0;
				Ui.Call(f, "tbRight_Click", null, EventArgs.Empty);
				after_next = ((MenuItem)Ui.Get(f, "menuPage")).Text;
				f.Close();
			});
			Ui.When("TextViewer", delegate(Form f)
			{
				text = Texts((ViewerControl)Ui.Get(f, "viewer"));
				Ui.Click(f, "mnuTTS");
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
	}
}
