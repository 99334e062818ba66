/*
 * A form that shows one article from a loaded issue. setArticle turns the article's attributes and
 * child nodes into marked-up text for a ViewerControl, records the issue id, the first region guid
 * and the language, and adds image regions scaled from a page thumbnail. On Load the Speech menu
 * is enabled only when an article id was found, and Speech passes the three stored values to
 * AlvaLin.startSpeechStream. Resizing keeps the viewer and its vertical scroll bar side by side,
 * and closing the form clears the viewer.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;

namespace PelraRa
{
	public class TextViewer : System.Windows.Forms.Form
	{
		private MainMenu menu;
		private MenuItem menuClose;

		private ToolBar toolBar1;
		public MobileNewspaperFile doc;
        private MenuItem menuSpeech;
        private XmlNode page_node;
        private Bitmap thumbnail;

		private VScrollBar sbViewer;
		public ViewerControl viewer;
		public string article_id = "";
		public string language = "en";
        public string ArticleText = "";
        public string issue_id = "";
		public TextViewer(MobileNewspaperFile doc)
		{
			this.doc = doc;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The viewer is created after InitializeComponent because it needs sbViewer, which
			// InitializeComponent creates.
			this.viewer = new ViewerControl(this.sbViewer);
			this.viewer.BackColor = this.sbViewer.BackColor = Color.White;
			this.viewer.ForeColor = this.sbViewer.ForeColor = Color.Black;
	
			this.Controls.Add(this.viewer);
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.menu = new System.Windows.Forms.MainMenu();
            this.menuClose = new System.Windows.Forms.MenuItem();
            this.menuSpeech = new System.Windows.Forms.MenuItem();
            this.toolBar1 = new System.Windows.Forms.ToolBar();
            this.sbViewer = new System.Windows.Forms.VScrollBar();
            this.SuspendLayout();
            // 
            // menu
            // 
            this.menu.MenuItems.Add(this.menuClose);
            this.menu.MenuItems.Add(this.menuSpeech);
            // 
            // menuClose
            // 
            this.menuClose.Text = "Close";
            this.menuClose.Click += new EventHandler(this.menuClose_Click);
            // 
            // menuSpeech
            // 
            this.menuSpeech.Text = "Speech";
            this.menuSpeech.Click += new System.EventHandler(this.menuSpeech_Click);
            // 
            // toolBar1
            // 
            this.toolBar1.Name = "toolBar1";
            this.toolBar1.Visible = false;
            this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
            // 
            // sbViewer
            // 
            this.sbViewer.Location = new System.Drawing.Point(240, 48);
            this.sbViewer.Maximum = 91;
            this.sbViewer.Name = "sbViewer";
            this.sbViewer.Size = new System.Drawing.Size(13, 184);
            this.sbViewer.TabIndex = 0;
            // 
            // TextViewer
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(638, 455);
            this.Controls.Add(this.sbViewer);
            this.Controls.Add(this.toolBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Menu = this.menu;
            this.Name = "TextViewer";
            this.Text = "TextViewer";
            this.Resize += new System.EventHandler(this.TextViewer_Resize);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.TextViewer_Closing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TextViewer_KeyDown);
            this.Load += new System.EventHandler(this.TextViewer_Load);
            this.ResumeLayout(false);
        }
		#endregion

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void TextViewer_Resize(object sender, System.EventArgs e)
		{
			// The viewer is only created after InitializeComponent, so it may still be null when a
			// resize arrives.
			if(viewer != null) {
				viewer.Top = 0;
				viewer.Height = this.Height;
				// The viewer fills the form's height and all of its width except the scroll bar,
				// which sits at the right edge.
				viewer.Width = this.Width - this.sbViewer.Width;
				viewer.Left = 0;

				this.sbViewer.Top = viewer.Top;
				this.sbViewer.Height = viewer.Height;
				this.sbViewer.Left = this.Width - this.sbViewer.Width;
			}
		}

        private void menuClose_Click(object sender, EventArgs e)
        {
            // Close also raises Closing, and that handler clears the viewer a second time.
            viewer.clear();
            Close();
        }

		private void TextViewer_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch(e.KeyCode) {
				case Keys.Left:
					break;
				case Keys.Up:
					break;
				case Keys.Right:
					break;
				case Keys.Down:
					break;
			}
			
		}

		private void menuTTS_Click(object sender, System.EventArgs e)
		{
			
		}

		private void TextViewer_Load(object sender, System.EventArgs e)
		{
			TextViewer_Resize(this, e);
			// Load runs when the form is first shown, so article_id must already be set by
			// setArticle for Speech to be enabled.
			this.menuSpeech.Enabled = this.article_id.Length > 0;
			viewer.Focus();
		}

        public void setArticle(XmlNode page_node, XmlNode article, Bitmap thumbnail)
        {
            this.page_node = page_node;
            this.thumbnail = thumbnail;
            
            StringWriter writer = new StringWriter();

            // The title is written in bold, followed by each non-empty header attribute on its own
            // line.
            writer.WriteLine("<b>" + article.Attributes["title"].Value + "</b>");

            if (article.Attributes["subtitle"].Value.Length > 0)
            {
                writer.WriteLine(article.Attributes["subtitle"].Value);
            }

            if (article.Attributes["subsection"].Value.Length > 0)
            {
                writer.WriteLine(article.Attributes["subsection"].Value);
            }

            if (article.Attributes["byline"].Value.Length > 0)
            {
                writer.WriteLine(article.Attributes["byline"].Value);
            }

            if (article.Attributes["dateline"].Value.Length > 0)
            {
                writer.WriteLine(article.Attributes["dateline"].Value);
            }

            if (article.Attributes["copyright"].Value.Length > 0)
            {
                writer.WriteLine(article.Attributes["copyright"].Value);
            }

			this.issue_id = this.doc.getIssueId();
			article_id = "";

			// The break leaves only the inner loop, so the id comes from the first region of the
			// last regions element.
			foreach (XmlNode node0 in article.ChildNodes)
				if (node0.Name == "regions")
					foreach(XmlNode node1 in node0.ChildNodes)
						if (node1.Name == "region")
						{
							article_id = node1.Attributes["guid"].Value;
							break;
						}

			language = this.doc.getLanguage();
			
            // Child nodes are written in document order. Annotations are bold with blank lines
            // around them, text is written as is, and file nodes are replaced by that archive
            // entry's text.
            foreach (XmlNode node in article.ChildNodes)
            {
                if (node.Name == "annotation")
                    writer.WriteLine("\n<b>" + node.InnerText + "</b>\n");
                else if (node.Name == "text")
                {
                    writer.WriteLine(node.InnerText);
                }
                else if (node.Name == "file")
                    writer.WriteLine(this.doc.getResource(node.InnerText));
            }

            string
                page_rect_val = page_node.Attributes["rect"].Value;

            string[]
                page_rect_values = page_rect_val.Split(' ');

            Rectangle
                page_bounds = new Rectangle(0, 0, 0, 0);

            // rect holds four space-separated integers. Any other count leaves zero-size bounds,
            // and the Width check below then skips every image.
            if (page_rect_values.Length == 4)
                page_bounds = new Rectangle(
                    int.Parse(page_rect_values[0]), int.Parse(page_rect_values[1]), int.Parse(page_rect_values[2]), int.Parse(page_rect_values[3]));

            string
                page_number = page_node.Attributes["number"].Value;

            foreach (XmlNode node in article.ChildNodes)
                if (node.Name == "regions")
                    foreach (XmlNode node1 in node.ChildNodes)
                        if (node1.Name == "region" &&
                            node1.Attributes["role"].Value == "Image" &&
                            node1.Attributes["page"].Value == page_number)
                        {
                            string
                                region_rect_value = node1.Attributes["rect"].Value;

                            string[]
                                region_rect_values = region_rect_value.Split(' ');

                            if (region_rect_values.Length == 4 &&
                                page_bounds.Width > 0)
                            {
                                // One horizontal scale maps page coordinates to thumbnail pixels
                                // and is applied to all four values. A 200-pixel-wide thumbnail of
                                // a 1000-wide page gives 0.2, so a region 300 wide becomes 60.
                                double
                                    scale = thumbnail.Width / (double)page_bounds.Width;

                                Rectangle
                                    region_bounds = new Rectangle(
                                        (int)(int.Parse(region_rect_values[0]) * scale),
                                        (int)(int.Parse(region_rect_values[1]) * scale),
                                        (int)(int.Parse(region_rect_values[2]) * scale),
                                        (int)(int.Parse(region_rect_values[3]) * scale));

                                // Regions under 16 pixels in either direction after scaling are
                                // dropped. A region wider than half the form is centred, at up to
                                // the form width less 20. Any other region is right-aligned at its
                                // width, raised to at least 50 and capped at half the form less
                                // 10. With the form at 638, a 60-wide region stays 60 and is
                                // right-aligned.
                                if (region_bounds.Width >= 16 && region_bounds.Height >= 16)
                                    viewer.AddImage(thumbnail,
                                        region_bounds.Width > (this.Width / 2) ? 
                                            Math.Min(this.Width - 20, region_bounds.Width) :
                                            Math.Min(this.Width / 2 - 10, Math.Max(region_bounds.Width, 50)),
                                        region_bounds.Width > (this.Width / 2) ? Align.Center : Align.Right, region_bounds);
                            }
                        }
            
            // The text is set only after every image region has been added.
            viewer.set_text(writer.ToString());
		}

		private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			
		}

		private void menuSpeech_Click(object sender, System.EventArgs e)
		{
			// The values passed here are the ones setArticle stored, so they are empty or default
			// until an article has been set.
			AlvaLin.startSpeechStream(issue_id, article_id, language);
		}

		
		private void TextViewer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			viewer.clear();
		}
	}
}
