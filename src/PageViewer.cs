/*
 * Shows a newspaper document one page at a time from its XML, with page stepping, zoom, scrolling
 * and a modal text view for articles. Load builds the Pages menu, grouped by section, once.
 * open_page then loads the chosen page's bitmaps into the PageControl and rebuilds the Articles
 * menu for that page. The public article_node is shared state: while it is set, ShowArticlePanel
 * slides in a panel from which the article can be opened or read aloud through a speech stream.
 * Every key press clears the article and selection before acting on the key.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace PelraRa
{
    /// <summary>
    /// Menu item carrying one payload that its click handler casts back: a boxed int page index for
    /// page items, or an article XmlNode for article items.
    /// </summary>
    class MenuItemWithParam : MenuItem
    {
        private object param;
        public MenuItemWithParam(Object p)
        {
            param = p;
        }
        public Object getParam() { return param; }
    }

    public class PageViewer : Form
    {
        MainMenu menu;
        public MobileNewspaperFile doc;
        PageControl page;
        public XmlNode page_node;
        public XmlNode article_node;
        MenuItem menuPage;
        MenuItem menuArticles;
        Panel pArticle;
        Label lArticleTitle;
        PictureBox pbViewArticle;
        PictureBox pbRadioArticle;
        Panel pArticleLine;
        public ImageList il;
        PictureBox pbAL;
        PictureBox pbAR;
        /// <summary>
        /// Index of the page on screen; only open_page changes it, and only after its range check
        /// passes.
        /// </summary>
        int page_index = 0;
        Panel tbPanel;
        PictureBox tbRight;
        PictureBox tbZoom;
        PictureBox tbLeft;
        PictureBox pbClose;
        PictureBox pictureBox1;
        /// <summary>
        /// Page opened when the form loads; set it after construction and before the form is shown.
        /// </summary>
        public int start_page = 0;
        
        /// <summary>
        /// The PageControl is created before InitializeComponent but added after it, so it comes
        /// last in Controls and sits below the article panel and toolbar. Both the view icon and
        /// the panel background open the pending article.
        /// </summary>
        public PageViewer(MobileNewspaperFile d)
        {
            page = new PageControl(this);
            doc = d;
            InitializeComponent();
            this.Controls.Add(page);
            pbViewArticle.Click += new EventHandler(onViewArticle_Click);
            pArticle.Click += new EventHandler(onViewArticle_Click);
            pbRadioArticle.Click += new EventHandler(pbRadioArticle_Click);

        }

        /// <summary>
        /// Hides the panel and opens the article modally; the article and selection are cleared
        /// only after the text viewer closes.
        /// </summary>
        void onViewArticle_Click(object sender, EventArgs e)
        {
            pArticle.Visible = false;
            if (article_node != null) { OpenArticle(article_node); }
            article_node = null;
            page.selected_regions.Clear();
            page.Invalidate();
        }

        /// <summary>
        /// Starts speech for the first region element found under the article's regions; does
        /// nothing when no article is pending or it has no region. Each region needs a guid
        /// attribute.
        /// </summary>
        void pbRadioArticle_Click(object sender, EventArgs e)
        {
            if (article_node != null)
            {
                foreach (XmlNode n in article_node.ChildNodes)
                {
                    if (n.Name == "regions")
                    {
                        foreach (XmlNode r in n.ChildNodes)
                        {
                            if (r.Name == "region")
                            {
                                String guid = r.Attributes["guid"].Value;
                                AlvaLin.startSpeechStream(doc.getIssueId(), guid, doc.getLanguage());
                                return;
                            }
                        }
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PageViewer));
            this.menu = new System.Windows.Forms.MainMenu();
            this.menuPage = new System.Windows.Forms.MenuItem();
            this.menuArticles = new System.Windows.Forms.MenuItem();
            this.pArticle = new System.Windows.Forms.Panel();
            this.pbClose = new System.Windows.Forms.PictureBox();
            this.pbAR = new System.Windows.Forms.PictureBox();
            this.pbAL = new System.Windows.Forms.PictureBox();
            this.pArticleLine = new System.Windows.Forms.Panel();
            this.lArticleTitle = new System.Windows.Forms.Label();
            this.pbViewArticle = new System.Windows.Forms.PictureBox();
            this.pbRadioArticle = new System.Windows.Forms.PictureBox();
            this.il = new System.Windows.Forms.ImageList();
            this.tbPanel = new System.Windows.Forms.Panel();
            this.tbRight = new System.Windows.Forms.PictureBox();
            this.tbZoom = new System.Windows.Forms.PictureBox();
            this.tbLeft = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pArticle.SuspendLayout();
            this.tbPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // menu
            // 
            this.menu.MenuItems.Add(this.menuPage);
            this.menu.MenuItems.Add(this.menuArticles);
            // 
            // menuPage
            // 
            this.menuPage.Text = "Page";
            // 
            // menuArticles
            // 
            this.menuArticles.Text = "Articles";
            // 
            // pArticle
            // 
            this.pArticle.BackColor = System.Drawing.Color.SlateBlue;
            this.pArticle.Controls.Add(this.pbClose);
            this.pArticle.Controls.Add(this.pbAR);
            this.pArticle.Controls.Add(this.pbAL);
            this.pArticle.Controls.Add(this.pArticleLine);
            this.pArticle.Controls.Add(this.lArticleTitle);
            this.pArticle.Controls.Add(this.pbViewArticle);
            this.pArticle.Controls.Add(this.pbRadioArticle);
            this.pArticle.Location = new System.Drawing.Point(8, 72);
            this.pArticle.Name = "pArticle";
            this.pArticle.Size = new System.Drawing.Size(312, 60);
            this.pArticle.Visible = false;
            // 
            // pbClose
            // 
            this.pbClose.Image = ((System.Drawing.Image)(resources.GetObject("pbClose.Image")));
            this.pbClose.Location = new System.Drawing.Point(276, 8);
            this.pbClose.Name = "pbClose";
            this.pbClose.Size = new System.Drawing.Size(24, 24);
            this.pbClose.Click += new System.EventHandler(this.pbClose_Click);
            // 
            // pbAR
            // 
            this.pbAR.Image = ((System.Drawing.Image)(resources.GetObject("pbAR.Image")));
            this.pbAR.Location = new System.Drawing.Point(296, 20);
            this.pbAR.Name = "pbAR";
            this.pbAR.Size = new System.Drawing.Size(8, 40);
            // 
            // pbAL
            // 
            this.pbAL.Image = ((System.Drawing.Image)(resources.GetObject("pbAL.Image")));
            this.pbAL.Location = new System.Drawing.Point(0, 19);
            this.pbAL.Name = "pbAL";
            this.pbAL.Size = new System.Drawing.Size(8, 40);
            // 
            // pArticleLine
            // 
            this.pArticleLine.BackColor = System.Drawing.Color.Black;
            this.pArticleLine.Location = new System.Drawing.Point(0, 59);
            this.pArticleLine.Name = "pArticleLine";
            this.pArticleLine.Size = new System.Drawing.Size(199, 1);
            // 
            // lArticleTitle
            // 
            this.lArticleTitle.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline);
            this.lArticleTitle.ForeColor = System.Drawing.Color.White;
            this.lArticleTitle.Location = new System.Drawing.Point(32, 2);
            this.lArticleTitle.Name = "lArticleTitle";
            this.lArticleTitle.Size = new System.Drawing.Size(160, 53);
            this.lArticleTitle.Text = "label1";
            this.lArticleTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // pbViewArticle
            // 
            this.pbViewArticle.Image = ((System.Drawing.Image)(resources.GetObject("pbViewArticle.Image")));
            this.pbViewArticle.Location = new System.Drawing.Point(250, 8);
            this.pbViewArticle.Name = "pbViewArticle";
            this.pbViewArticle.Size = new System.Drawing.Size(24, 24);
            // 
            // pbRadioArticle
            // 
            this.pbRadioArticle.Image = ((System.Drawing.Image)(resources.GetObject("pbRadioArticle.Image")));
            this.pbRadioArticle.Location = new System.Drawing.Point(224, 8);
            this.pbRadioArticle.Name = "pbRadioArticle";
            this.pbRadioArticle.Size = new System.Drawing.Size(24, 24);
            // 
            // il
            // 
            this.il.ImageSize = new System.Drawing.Size(30, 30);
            this.il.Images.Clear();
            this.il.Images.Add((System.Drawing.Image)(resources.GetObject("resource")));
            // 
            // tbPanel
            // 
            this.tbPanel.Controls.Add(this.tbRight);
            this.tbPanel.Controls.Add(this.tbZoom);
            this.tbPanel.Controls.Add(this.tbLeft);
            this.tbPanel.Controls.Add(this.pictureBox1);
            this.tbPanel.Location = new System.Drawing.Point(187, 124);
            this.tbPanel.Name = "tbPanel";
            this.tbPanel.Size = new System.Drawing.Size(72, 24);
            // 
            // tbRight
            // 
            this.tbRight.Image = ((System.Drawing.Image)(resources.GetObject("tbRight.Image")));
            this.tbRight.Location = new System.Drawing.Point(48, 0);
            this.tbRight.Name = "tbRight";
            this.tbRight.Size = new System.Drawing.Size(24, 24);
            this.tbRight.Click += new System.EventHandler(this.tbRight_Click);
            this.tbRight.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tbRight_MouseDown);
            this.tbRight.MouseUp += new System.Windows.Forms.MouseEventHandler(this.tbRight_MouseUp);
            // 
            // tbZoom
            // 
            this.tbZoom.Image = ((System.Drawing.Image)(resources.GetObject("tbZoom.Image")));
            this.tbZoom.Location = new System.Drawing.Point(24, 0);
            this.tbZoom.Name = "tbZoom";
            this.tbZoom.Size = new System.Drawing.Size(24, 24);
            this.tbZoom.Click += new System.EventHandler(this.tbZoom_Click);
            this.tbZoom.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tbZoom_MouseDown);
            this.tbZoom.MouseUp += new System.Windows.Forms.MouseEventHandler(this.tbZoom_MouseUp);
            // 
            // tbLeft
            // 
            this.tbLeft.Image = ((System.Drawing.Image)(resources.GetObject("tbLeft.Image")));
            this.tbLeft.Location = new System.Drawing.Point(0, 0);
            this.tbLeft.Name = "tbLeft";
            this.tbLeft.Size = new System.Drawing.Size(24, 24);
            this.tbLeft.Click += new System.EventHandler(this.tbLeft_Click);
            this.tbLeft.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tbLeft_MouseDown);
            this.tbLeft.MouseUp += new System.Windows.Forms.MouseEventHandler(this.tbLeft_MouseUp);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(72, 24);
            // 
            // PageViewer
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(394, 398);
            this.Controls.Add(this.pArticle);
            this.Controls.Add(this.tbPanel);
            this.Menu = this.menu;
            this.Name = "PageViewer";
            this.Text = "PageViewer";
            this.Resize += new System.EventHandler(this.PageViewer_Resize);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.PageViewer_KeyDown);
            this.Load += new System.EventHandler(this.PageViewer_Load);
            this.pArticle.ResumeLayout(false);
            this.tbPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Resizing first lays controls out at the real size. If start_page is out of range,
        /// open_page does nothing and page_node stays null.
        /// </summary>
        private void PageViewer_Load(object sender, EventArgs e)
        {
            PageViewer_Resize(this, e);
            this.Text = doc.xml.DocumentElement.GetAttribute("title");
            open_page(start_page);
            BuildMenu();
        }

        /// <summary>
        /// Icons are placed from the right edge. With Width 240: close at 208, speech at 182, view
        /// at 156, the title spans 0 to 156, and the toolbar is centered at (240-72)/2 = 84.
        /// </summary>
        private void PageViewer_Resize(object sender, EventArgs e)
        {
            tbPanel.Top = 0;
            tbPanel.Left = (Width - tbPanel.Width) / 2;
            pArticle.Top = 0;
            pArticle.Left = 0;
            pArticle.Width = Width;
            pArticleLine.Left = 8;
            pArticleLine.Width = Width - 16;
            pbAR.Left = Width - pbAR.Width;
            pbClose.Left = Width - 24 - 8;
            pbRadioArticle.Left = Width - 24 - 8 - 24 - 2;
            pbViewArticle.Left = Width - 24 - 8 - 24 - 2 - 24 - 2;
            lArticleTitle.Left = 0;
            lArticleTitle.Width = pbViewArticle.Left - lArticleTitle.Left;
            page.Left = 0;
            page.Top = 0;
            page.Width = Width;
            page.Height = Height;
        }


        /// <summary>
        /// One submenu is created per run of consecutive pages sharing a section, so a section that
        /// reappears later gets a second submenu. i counts page elements in document order and is
        /// the index handed to open_page. Every page needs name and section attributes.
        /// </summary>
        private void BuildMenu()
        {
            XmlDocument xml = doc.xml;

            String lastsection = "";
            MenuItem section_mi = null;

            menuPage.Enabled = true;
            menuPage.MenuItems.Clear();
            int i = 0;
            foreach (XmlNode n in xml.DocumentElement.ChildNodes)
            {
                if (n.Name == "pages")
                {
                    foreach (XmlNode p in n.ChildNodes)
                    {
                        if (p.Name == "page")
                        {
                            if ((p.Attributes["section"].Value != lastsection)||(section_mi==null))
                            {
                                section_mi = new MenuItem();
                                String st = p.Attributes["name"].Value + " " + p.Attributes["section"].Value;
                                // Line breaks become spaces, then one Replace pass halves runs of
                                // spaces: three spaces become two, not one.
                                st = st.Replace("\r", " "); st = st.Replace("\n", " "); st = st.Replace("  ", " ");
                                section_mi.Text = st;
                                lastsection = p.Attributes["section"].Value;
                                section_mi.Enabled = true;
                                menuPage.MenuItems.Add(section_mi);
                            }
                            MenuItemWithParam mi = new MenuItemWithParam(i++);
                            mi.Text = p.Attributes["name"].Value;
                            mi.Click += new EventHandler(menuPage_Click);
                            lastsection = p.Attributes["section"].Value;
                            section_mi.MenuItems.Add(mi);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists each article in document order that has at least one region whose page attribute
        /// equals this page's number.
        /// </summary>
        private void BuildMenuArticles()
        {
            XmlDocument xml = doc.xml;

            menuArticles.Enabled = true;
            menuArticles.MenuItems.Clear();

            String page_number = page_node.Attributes["number"].Value;

            foreach (XmlNode n in xml.DocumentElement.ChildNodes)
            {
                if (n.Name == "articles")
                {
                    foreach (XmlNode a in n.ChildNodes)
                    {
                        if (a.Name == "article")
                        {
                            bool added = false;
                            foreach (XmlNode an in a.ChildNodes)
                            {
                                if (an.Name == "regions")
                                {
                                    foreach (XmlNode r in an.ChildNodes)
                                    {
                                        if ((r.Name == "region") &&(r.Attributes["page"].Value==page_number))
                                        {
                                            MenuItemWithParam mi = new MenuItemWithParam(a);
                                            String st = a.Attributes["title"].Value;
                                            st = st.Replace("\r", " "); st = st.Replace("\n", " "); st = st.Replace("  ", " ");
                                            mi.Text = st;
                                            mi.Click += new EventHandler(menuArticle_Click);
                                            menuArticles.MenuItems.Add(mi);
                                            added = true;
                                            // The break ends the region scan; added then ends the
                                            // scan of the article's children, so an article with
                                            // several regions on this page is listed only once.
                                            break;
                                        }
                                    }
                                }
                                if (added) { break; }
                            }
                        }
                    }
                }
            }
        }

        private void menuPage_Click(object sender, EventArgs e)
        {
            MenuItemWithParam mi = sender as MenuItemWithParam;
            if (mi != null)
            {
                open_page((int)mi.getParam());
            }
        }

        void menuArticle_Click(object sender, EventArgs e)
        {
            MenuItemWithParam mi = sender as MenuItemWithParam;
            if (mi != null)
            {
                XmlNode pn = (XmlNode)mi.getParam();
                OpenArticle(pn);
            }
        }

        void OpenArticle(XmlNode article)
        {
            // The viewer is modal. It is disposed, the reference dropped and a collection forced
            // afterwards so the article view's memory is reclaimed before reading continues on a
            // small device.
            TextViewer tv = new TextViewer(doc);
            tv.setArticle(page_node, article, page.image);
            tv.ShowDialog();
            tv.Dispose();
            tv = null;
            GC.Collect();
        }


        /// <summary>
        /// Indexes outside the page count are ignored, so stepping past the first or last page does
        /// nothing.
        /// </summary>
        void open_page(int i)
        {
            if ((i >= 0) && (i < doc.getNumberOfPages()))
            {
                page.y_offset = 0;
                article_node = null;
                pArticle.Visible = false;
                this.page_index = i;

                page_node = doc.getPageNode(page_index);

                String bkgr = null;
                if (page_node.Attributes["background"] != null)
                {
                    bkgr = page_node.Attributes["background"].Value;
                    if (bkgr.Length > 0)
                    {
                        Bitmap bmp = doc.getBitmap(bkgr);
                        page.SetImage(bmp);
                    }
                }
                // trcolor starts as White and is passed by ref so getBitmap can return the
                // transparent color.
                if (page_node.Attributes["foreground"] != null)
                {
                    String fgr = page_node.Attributes["foreground"].Value;
                    if (fgr.Length > 0)
                    {
                        Color trcolor = Color.White;
                        Bitmap bmp = doc.getBitmap(fgr, ref trcolor);
                        // bkgr is null only when the background attribute is absent. Then the
                        // foreground becomes the main image. If the attribute is present but
                        // empty, the foreground is layered over whatever image was already set.
                        if (bkgr == null)
                        {
                            page.SetImage(bmp);
                        }
                        else
                        {
                            page.SetForegroundImage(bmp);
                            page.SetForegroundTrColor(trcolor);
                        }
                    }
                }


                // For example, number "3" with name "Sports" gives "3 Sports", while equal values
                // give just "3".
                String page_number = page_node.Attributes["number"].Value;
                String page_name = page_node.Attributes["name"].Value;
                menuPage.Text = page_number;
                if (page_number != page_name)
                {
                    menuPage.Text += " " + page_name;
                }
                BuildMenuArticles();

                // Every page change leaves zoom mode and focuses the page so key presses keep
                // arriving.
                page.setZoomMode(false);
                page.Focus();
            }
        }

        /// <summary>
        /// The article and selection are dropped before the switch, so any key slides the panel
        /// out. Left and right step pages normally but scroll while zoomed. Letter and digit keys
        /// duplicate the arrows and Return.
        /// </summary>
        public void PageViewer_KeyDown(object sender, KeyEventArgs e)
        {
            article_node = null;
            page.selected_regions.Clear();
            page.Invalidate();
            ShowArticlePanel();
            switch (e.KeyCode)
            {
                case Keys.Up: page.ScrollUp(); break;
                case Keys.Down: page.ScrollDown(); break;
                case Keys.Left:
                case Keys.D:
                case Keys.D4:
                    if (page.zoom_mode)
                    {
                        page.ScrollLeft();
                    }
                    else
                    {
                        open_page(page_index - 1);
                    }
                    break;
                case Keys.Right:
                case Keys.G:
                case Keys.D6:
                    if (page.zoom_mode)
                    {
                        page.ScrollRight();
                    }
                    else
                    {
                        open_page(page_index + 1);
                    }
                    break;
                case Keys.Return:
                    page.setZoomMode(!page.zoom_mode);
                    break;
                case Keys.D2: page.ScrollUp(); break;
                case Keys.D8: page.ScrollDown(); break;
                case Keys.D5: page.setZoomMode(!page.zoom_mode); break;
                case Keys.R: page.ScrollUp(); break;
                case Keys.C: page.ScrollDown(); break;
                case Keys.F: page.setZoomMode(!page.zoom_mode); break;
            }

        }

        /// <summary>
        /// The slide uses quadratic offsets: hiding moves Top through 0, -1, -4 … -49, and showing
        /// runs the reverse. Refresh repaints each step synchronously. The panel is 60 high, so 11
        /// pixels remain in view at -49.
        /// </summary>
        public void ShowArticlePanel()
        {
            if (article_node == null)
            {
                if (pArticle.Visible == true)
                {
                    for (int i = 0; i <= 7; i++)
                    {
                        pArticle.Top = -(i * i);
                        Refresh();
                    }
                    pArticle.Visible = false;
                }
            }
            else
            {
                lArticleTitle.Text = article_node.Attributes["title"].Value + "...";
                pArticle.Top = -100;
                pArticle.Visible = true;
                for (int i = 7; i >= 0; i--)
                {
                    pArticle.Top = -(i * i);
                    Refresh();
                }
            }

        }

        private void tbLeft_Click(object sender, EventArgs e)
        {
            open_page(page_index - 1);
        }

        private void tbZoom_Click(object sender, EventArgs e)
        {
            page.setZoomMode(!page.zoom_mode);
        }

        private void tbRight_Click(object sender, EventArgs e)
        {
            open_page(page_index + 1);
        }

        /// <summary>
        /// Hiding the button while pressed lets pictureBox1, added last to tbPanel and lying behind
        /// the buttons, show through as press feedback.
        /// </summary>
        private void tbLeft_MouseDown(object sender, MouseEventArgs e)
        {
            tbLeft.Visible = false;
        }

        private void tbLeft_MouseUp(object sender, MouseEventArgs e)
        {
            tbLeft.Visible = true;
        }

        private void tbZoom_MouseDown(object sender, MouseEventArgs e)
        {
            tbZoom.Visible = false;
        }

        private void tbZoom_MouseUp(object sender, MouseEventArgs e)
        {
            tbZoom.Visible = true;
        }

        private void tbRight_MouseDown(object sender, MouseEventArgs e)
        {
            tbRight.Visible = false;
        }

        private void tbRight_MouseUp(object sender, MouseEventArgs e)
        {
            tbRight.Visible = true;
        }

        /// <summary>
        /// ShowArticlePanel runs after the selection is cleared, so it acts on whatever
        /// article_node holds at that point.
        /// </summary>
        private void pbClose_Click(object sender, EventArgs e)
        {
            page.ClearSelection();
            ShowArticlePanel();
        }
    }
}
