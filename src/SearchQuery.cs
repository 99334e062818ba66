/*
 * A search dialog that the caller can open with all_issues preset. Search or Cancel sets
 * DialogResult and closes the form. On close, the typed text and the check box state are copied
 * into the public fields.
 */
namespace PelraRa {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Search query
    /// </summary>
    public class SearchQuery : System.Windows.Forms.Form {
        #region Form controls
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuSearch;
        private System.Windows.Forms.TextBox tbSearch;
        private System.Windows.Forms.CheckBox cbAll;
        private System.Windows.Forms.MenuItem menuCancel;
        #endregion

        /// <summary>
        /// Filled from the text box only when the form closes, so it is read after the dialog
        /// returns.
        /// </summary>
        public string query;
        public bool all_issues;

        public SearchQuery() {
            InitializeComponent();
        }
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        private void InitializeComponent() {
            this.tbSearch = new System.Windows.Forms.TextBox();
            this.cbAll = new System.Windows.Forms.CheckBox();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuSearch = new System.Windows.Forms.MenuItem();
            this.menuCancel = new System.Windows.Forms.MenuItem();

            this.tbSearch.Location = new System.Drawing.Point(16, 16);
            this.tbSearch.Size = new System.Drawing.Size(208, 22);
            this.tbSearch.Text = "";
            this.cbAll.Location = new System.Drawing.Point(16, 48);
            this.cbAll.Size = new System.Drawing.Size(160, 20);
            this.cbAll.Text = "All Issues";
            this.mainMenu1.MenuItems.Add(this.menuSearch);
            this.mainMenu1.MenuItems.Add(this.menuCancel);
            this.menuSearch.Text = "Search";
            this.menuSearch.Click += new System.EventHandler(this.menuSearch_Click);
            this.menuCancel.Text = "Cancel";
            this.menuCancel.Click += new System.EventHandler(this.menuCancel_Click);
            this.ClientSize = new System.Drawing.Size(242, 141);
            this.Controls.Add(this.cbAll);
            this.Controls.Add(this.tbSearch);
            this.Menu = this.mainMenu1;
            this.Text = "Search...";
            this.Resize += new System.EventHandler(this.SearchQuery_Resize);
            this.Load += new System.EventHandler(this.SearchQuery_Load);
            this.Closed += new System.EventHandler(this.SearchQuery_Closed);
        }
        #endregion

        private void menuCancel_Click(object sender, System.EventArgs e) {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
        private void SearchQuery_Load(object sender, System.EventArgs e) {
            // A preset true locks the box checked, so the closed handler writes true back.
            if (all_issues) {
                this.cbAll.Checked = true;
                this.cbAll.Enabled = false;
            }
            this.tbSearch.Focus();
        }
        private void SearchQuery_Resize(object sender, System.EventArgs e) {
            // Keeps equal side margins: with Left at 16, a form 250 wide gives a box 250 - 32 =
            // 218 wide.
            this.tbSearch.Width = this.Width - this.tbSearch.Left * 2;
        }
        private void SearchQuery_Closed(object sender, System.EventArgs e) {
            // Runs on Cancel too, so callers must check DialogResult before using query.
            query = this.tbSearch.Text;
            all_issues = this.cbAll.Checked;
        }
        private void menuSearch_Click(object sender, System.EventArgs e) {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
