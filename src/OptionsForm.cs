/*
 * Presents a tabbed settings form. On Load it reads its values from the static Options store, and
 * each control's event handler writes changes back, calling Options.flush after every accepted
 * write. The Services tab lists Options.services by name, and the two menu commands open an
 * AuthorizationForm modally, then rebuild that list once it closes. Numeric boxes only accept
 * values that parse and reach a minimum, and the cellular checkbox is enabled only while update on
 * start or auto update is on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelraRa
{
    public class OptionsForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TabControl tab;
        private System.Windows.Forms.ListBox listServices;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TabPage tabDownload;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbDownloadFolder;
        private System.Windows.Forms.Button bDLF;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuAuthorize;
        private System.Windows.Forms.MenuItem menuDeauthorize;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tbMaxIssues;
        private System.Windows.Forms.TextBox tbMaxAtOnce;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TabPage tabAU;
        private System.Windows.Forms.CheckBox chAllowGPRS;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox tbAutoUpdate;
        private System.Windows.Forms.CheckBox chAutoUpdate;
        private System.Windows.Forms.CheckBox chUpdateOnStart;
        private System.Windows.Forms.TabPage tabServices;

        public OptionsForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the list from Options.services in order, so a list index equals a position in
        /// that collection. Deauthorize is switched off because the rebuilt list has no selection
        /// until the user picks one again.
        /// </summary>
        private void RefreshList()
        {
            menuDeauthorize.Enabled = false;
            listServices.Items.Clear();
            foreach (Service s in Options.services) listServices.Items.Add(s.Name);
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tab = new System.Windows.Forms.TabControl();
            this.tabServices = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this.listServices = new System.Windows.Forms.ListBox();
            this.tabDownload = new System.Windows.Forms.TabPage();
            this.tbMaxAtOnce = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.tbMaxIssues = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.bDLF = new System.Windows.Forms.Button();
            this.tbDownloadFolder = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tabAU = new System.Windows.Forms.TabPage();
            this.chAllowGPRS = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tbAutoUpdate = new System.Windows.Forms.TextBox();
            this.chAutoUpdate = new System.Windows.Forms.CheckBox();
            this.chUpdateOnStart = new System.Windows.Forms.CheckBox();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuAuthorize = new System.Windows.Forms.MenuItem();
            this.menuDeauthorize = new System.Windows.Forms.MenuItem();
            this.tab.SuspendLayout();
            this.tabServices.SuspendLayout();
            this.tabDownload.SuspendLayout();
            this.tabAU.SuspendLayout();
            this.SuspendLayout();
            //
            // tab
            //
            this.tab.Controls.Add(this.tabServices);
            this.tab.Controls.Add(this.tabDownload);
            this.tab.Controls.Add(this.tabAU);
            this.tab.Location = new System.Drawing.Point(0, 19);
            this.tab.Name = "tab";
            this.tab.SelectedIndex = 0;
            this.tab.Size = new System.Drawing.Size(240, 288);
            this.tab.TabIndex = 0;
            //
            // tabServices
            //
            this.tabServices.Controls.Add(this.label1);
            this.tabServices.Controls.Add(this.listServices);
            this.tabServices.Location = new System.Drawing.Point(4, 25);
            this.tabServices.Name = "tabServices";
            this.tabServices.Size = new System.Drawing.Size(232, 259);
            this.tabServices.Text = "Services";
            this.tabServices.EnabledChanged += new System.EventHandler(this.tabServices_EnabledChanged);
            //
            // label1
            //
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(216, 16);
            this.label1.Text = "Registered Services";
            //
            // listServices
            //
            this.listServices.Location = new System.Drawing.Point(8, 32);
            this.listServices.Name = "listServices";
            this.listServices.Size = new System.Drawing.Size(216, 194);
            this.listServices.TabIndex = 1;
            this.listServices.SelectedIndexChanged += new System.EventHandler(this.listServices_SelectedIndexChanged);
            //
            // tabDownload
            //
            this.tabDownload.Controls.Add(this.tbMaxAtOnce);
            this.tabDownload.Controls.Add(this.label5);
            this.tabDownload.Controls.Add(this.tbMaxIssues);
            this.tabDownload.Controls.Add(this.label3);
            this.tabDownload.Controls.Add(this.bDLF);
            this.tabDownload.Controls.Add(this.tbDownloadFolder);
            this.tabDownload.Controls.Add(this.label2);
            this.tabDownload.Location = new System.Drawing.Point(4, 25);
            this.tabDownload.Name = "tabDownload";
            this.tabDownload.Size = new System.Drawing.Size(232, 259);
            this.tabDownload.Text = "Download";
            this.tabDownload.EnabledChanged += new System.EventHandler(this.tabDownload_EnabledChanged);
            //
            // tbMaxAtOnce
            //
            this.tbMaxAtOnce.Location = new System.Drawing.Point(184, 88);
            this.tbMaxAtOnce.Name = "tbMaxAtOnce";
            this.tbMaxAtOnce.Size = new System.Drawing.Size(40, 23);
            this.tbMaxAtOnce.TabIndex = 0;
            this.tbMaxAtOnce.Text = "0";
            this.tbMaxAtOnce.TextChanged += new System.EventHandler(this.tbMaxAtOnce_TextChanged);
            //
            // label5
            //
            this.label5.Location = new System.Drawing.Point(16, 88);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(165, 20);
            this.label5.Text = "Maximum issues at once";
            //
            // tbMaxIssues
            //
            this.tbMaxIssues.Location = new System.Drawing.Point(184, 60);
            this.tbMaxIssues.Name = "tbMaxIssues";
            this.tbMaxIssues.Size = new System.Drawing.Size(40, 23);
            this.tbMaxIssues.TabIndex = 2;
            this.tbMaxIssues.Text = "0";
            this.tbMaxIssues.TextChanged += new System.EventHandler(this.tbMaxIssues_TextChanged);
            //
            // label3
            //
            this.label3.Location = new System.Drawing.Point(16, 64);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(165, 20);
            this.label3.Text = "Maximum issues to store";
            //
            // bDLF
            //
            this.bDLF.Location = new System.Drawing.Point(184, 32);
            this.bDLF.Name = "bDLF";
            this.bDLF.Size = new System.Drawing.Size(40, 23);
            this.bDLF.TabIndex = 4;
            this.bDLF.Text = "...";
            this.bDLF.Click += new System.EventHandler(this.bDLF_Click);
            //
            // tbDownloadFolder
            //
            this.tbDownloadFolder.Location = new System.Drawing.Point(16, 32);
            this.tbDownloadFolder.Name = "tbDownloadFolder";
            this.tbDownloadFolder.ReadOnly = true;
            this.tbDownloadFolder.Size = new System.Drawing.Size(160, 23);
            this.tbDownloadFolder.TabIndex = 5;
            this.tbDownloadFolder.Text = "textBox1";
            //
            // label2
            //
            this.label2.Location = new System.Drawing.Point(16, 8);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 20);
            this.label2.Text = "Downlaod Folder";
            //
            // tabAU
            //
            this.tabAU.Controls.Add(this.chAllowGPRS);
            this.tabAU.Controls.Add(this.label4);
            this.tabAU.Controls.Add(this.tbAutoUpdate);
            this.tabAU.Controls.Add(this.chAutoUpdate);
            this.tabAU.Controls.Add(this.chUpdateOnStart);
            this.tabAU.Location = new System.Drawing.Point(4, 25);
            this.tabAU.Name = "tabAU";
            this.tabAU.Size = new System.Drawing.Size(232, 259);
            this.tabAU.Text = "Auto Update";
            //
            // chAllowGPRS
            //
            this.chAllowGPRS.Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Regular);
            this.chAllowGPRS.Location = new System.Drawing.Point(16, 64);
            this.chAllowGPRS.Name = "chAllowGPRS";
            this.chAllowGPRS.Size = new System.Drawing.Size(213, 20);
            this.chAllowGPRS.TabIndex = 0;
            this.chAllowGPRS.Text = "Allow auto update via cellular";
            this.chAllowGPRS.CheckStateChanged += new System.EventHandler(this.chAllowGPRS_CheckStateChanged);
            //
            // label4
            //
            this.label4.Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Regular);
            this.label4.Location = new System.Drawing.Point(200, 40);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(32, 20);
            this.label4.Text = "min.";
            //
            // tbAutoUpdate
            //
            this.tbAutoUpdate.Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Regular);
            this.tbAutoUpdate.Location = new System.Drawing.Point(162, 36);
            this.tbAutoUpdate.Name = "tbAutoUpdate";
            this.tbAutoUpdate.Size = new System.Drawing.Size(32, 21);
            this.tbAutoUpdate.TabIndex = 2;
            this.tbAutoUpdate.Text = "120";
            this.tbAutoUpdate.TextChanged += new System.EventHandler(this.tbAutoUpdate_TextChanged);
            //
            // chAutoUpdate
            //
            this.chAutoUpdate.Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Regular);
            this.chAutoUpdate.Location = new System.Drawing.Point(16, 40);
            this.chAutoUpdate.Name = "chAutoUpdate";
            this.chAutoUpdate.Size = new System.Drawing.Size(142, 20);
            this.chAutoUpdate.TabIndex = 3;
            this.chAutoUpdate.Text = "Auto update every";
            this.chAutoUpdate.CheckStateChanged += new System.EventHandler(this.chAutoUpdate_CheckStateChanged);
            //
            // chUpdateOnStart
            //
            this.chUpdateOnStart.Font = new System.Drawing.Font("Tahoma", 9f, System.Drawing.FontStyle.Regular);
            this.chUpdateOnStart.Location = new System.Drawing.Point(16, 16);
            this.chUpdateOnStart.Name = "chUpdateOnStart";
            this.chUpdateOnStart.Size = new System.Drawing.Size(192, 20);
            this.chUpdateOnStart.TabIndex = 4;
            this.chUpdateOnStart.Text = "Update on start";
            this.chUpdateOnStart.CheckStateChanged += new System.EventHandler(this.chUpdateOnStart_CheckStateChanged);
            //
            // mainMenu1
            //
            this.mainMenu1.MenuItems.Add(this.menuAuthorize);
            this.mainMenu1.MenuItems.Add(this.menuDeauthorize);
            //
            // menuAuthorize
            //
            this.menuAuthorize.Text = "Authorize New";
            this.menuAuthorize.Click += new System.EventHandler(this.bAuthorize_Click);
            //
            // menuDeauthorize
            //
            this.menuDeauthorize.Text = "Deauthorize";
            this.menuDeauthorize.Click += new System.EventHandler(this.bDeauthorize_Click);
            //
            // OptionsForm
            //
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(240, 425);
            this.Controls.Add(this.tab);
            this.Menu = this.mainMenu1;
            this.Name = "OptionsForm";
            this.Text = "OptionsForm";
            this.Resize += new System.EventHandler(this.OptionsForm_Resize);
            this.Load += new System.EventHandler(this.OptionsForm_Load);
            this.tab.ResumeLayout(false);
            this.tabServices.ResumeLayout(false);
            this.tabDownload.ResumeLayout(false);
            this.tabAU.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void OptionsForm_Load(object sender, System.EventArgs e)
        {
            tbDownloadFolder.Text  = Options.download_folder;
            tbMaxIssues.Text       = Options.max_issues_to_store.ToString();
            tbMaxAtOnce.Text       = Options.max_issues_at_once.ToString();
            chUpdateOnStart.Checked= Options.update_on_start;
            chAutoUpdate.Checked   = Options.auto_update;
            tbAutoUpdate.Text      = Options.auto_update_minutes.ToString();
            // Must be set before the line below, which reads this Enabled value.
            tbAutoUpdate.Enabled   = Options.auto_update;
            chAllowGPRS.Checked    = Options.allow_automatic_GPRS;
            // The same rule as in the check-state handlers.
            chAllowGPRS.Enabled    = Options.update_on_start | tbAutoUpdate.Enabled;
            RefreshList();
        }

        private void bAuthorize_Click(object sender, System.EventArgs e)
        {
            AuthorizationForm f = new AuthorizationForm(-1);
            f.ShowDialog();
            f.Dispose();
            // ShowDialog blocks until the dialog closes, so the list is rebuilt only afterwards
            // and picks up whatever Options.services then holds.
            RefreshList();
        }

        private void bDeauthorize_Click(object sender, System.EventArgs e)
        {
            // SelectedIndex is a position in Options.services because RefreshList adds names in
            // that order. This menu item is enabled only while the index is 0 or more.
            AuthorizationForm f = new AuthorizationForm(listServices.SelectedIndex);
            f.ShowDialog();
            f.Dispose();
            RefreshList();
        }

        private void listServices_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            menuDeauthorize.Enabled = (listServices.SelectedIndex>=0);
        }

        private void OptionsForm_Load_1(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Pixel spacing used by the resize layout; the other margins there are the literals 10 and
        /// 2.
        /// </summary>
        private static int GAP = 5;
        private void OptionsForm_Resize(object sender, System.EventArgs e)
        {
            // We need to resize all this
            tab.Width  = this.Width;
            tab.Height = this.Height;
            // size 
            listServices.Height = this.Height-listServices.Top-GAP-20;
            listServices.Width  = this.Width - listServices.Left*2;
            // location
            bDLF.Left = this.Width - 10 - bDLF.Width;
            tbDownloadFolder.Width =  bDLF.Left - tbDownloadFolder.Left - GAP;
            tbMaxIssues.Left = this.Width - 10 - tbMaxIssues.Width;
            label3.Width = tbMaxIssues.Left-label3.Left;
            tbMaxAtOnce.Left = this.Width- 10 - tbMaxAtOnce.Width;
            label5.Width  = tbMaxAtOnce.Left - label5.Left;
            label4.Left = this.Width-10 - label4.Width;
            // The minutes box sits 2 pixels left of its unit label, and the checkbox ends 2 pixels
            // before the box.
            tbAutoUpdate.Left = label4.Left-tbAutoUpdate.Width-2;
            chAutoUpdate.Width = tbAutoUpdate.Left-chAutoUpdate.Left-2;
            chAllowGPRS.Width = this.Width-10-chAllowGPRS.Left;

        }

        private void bDLF_Click(object sender, System.EventArgs e)
        {
            FolderBrowserDialog f = new FolderBrowserDialog();
            f.SelectedPath = Options.download_folder;
            // Only an OK result changes and flushes the folder. A cancel leaves Options untouched,
            // and the dialog is disposed in both cases.
            if (f.ShowDialog() == DialogResult.OK)
            {
                Options.download_folder = f.SelectedPath;
                tbDownloadFolder.Text = Options.download_folder;
                Options.flush();
            }
            f.Dispose();
        }

        private void tabServices_EnabledChanged(object sender, System.EventArgs e)
        {
        }

        private void tabDownload_EnabledChanged(object sender, System.EventArgs e)
        {
        }

        private void tbMaxIssues_TextChanged(object sender, System.EventArgs e)
        {
            // Fires on every keystroke and also when Load fills the box, so each accepted value is
            // written and flushed right away.
            try
            {            
                // Text that fails to parse, including an empty box, throws and is swallowed, and
                // values below 1 are skipped. Either way the last accepted value stays in Options.
                int x = int.Parse(tbMaxIssues.Text);            
                if (x>=1)
                {
                    Options.max_issues_to_store = x;
                    Options.flush();
                }
            }
            catch (Exception){}
        }

        private void chAutoUpdate_CheckStateChanged(object sender, System.EventArgs e)
        {
            Options.auto_update = chAutoUpdate.Checked;
            tbAutoUpdate.Enabled = chAutoUpdate.Checked;
            // The cellular option is enabled when either update on start or auto update is on.
            chAllowGPRS.Enabled = Options.update_on_start | tbAutoUpdate.Enabled;
            Options.flush(); 
        }

        private void chUpdateOnStart_CheckStateChanged(object sender, System.EventArgs e)
        {
            Options.update_on_start = chUpdateOnStart.Checked;
            chAllowGPRS.Enabled = Options.update_on_start | tbAutoUpdate.Enabled;
            Options.flush(); 
        }

        private void tbAutoUpdate_TextChanged(object sender, System.EventArgs e)
        {
            try
            {
                int x = int.Parse(tbAutoUpdate.Text);
                // Intervals under 5 minutes are ignored. Typing 120 passes through 1 and 12, both
                // rejected, before 120 is stored and flushed.
                if (x>=5)
                {
                    Options.auto_update_minutes = x;
                    Options.flush();
                }
            }
            catch(Exception){}
        }

        private void tbMaxAtOnce_TextChanged(object sender, System.EventArgs e)
        {
            try
            {            
                // Same rule as the issues-to-store box: unparsable text or a value below 1 leaves
                // the stored setting as it was.
                int x = int.Parse(tbMaxAtOnce.Text);            
                if (x>=1)
                {
                    Options.max_issues_at_once = x;
                    Options.flush();
                }
            }
            catch (Exception){}
        }

        private void chAllowGPRS_CheckStateChanged(object sender, System.EventArgs e)
        {
            Options.allow_automatic_GPRS = chAllowGPRS.Checked;
            Options.flush();
        }

    }
}
