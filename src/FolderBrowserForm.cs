/*
 * Lets the user walk the folder tree and pick one folder. Load starts from SelectedPath, or from
 * the root of the current folder if that path does not exist. ShowFolder refills the label and
 * list, and each tap on a list entry calls it again, so selected_path always holds the folder on
 * screen. OK and Cancel only set DialogResult. The caller must check that result before reading
 * SelectedPath, because navigating changes the path even when the user cancels.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PelraRa
{
    /// <summary>
    /// Window for picking a folder: the current folder on top, its sub-folders below, and ".." to
    /// go up. A tap on a folder opens it; OK takes the folder shown.
    /// </summary>
    public class FolderBrowserForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuOK;
        private System.Windows.Forms.MenuItem menuCancel;
        private System.Windows.Forms.Label lPath;
        private System.Windows.Forms.ListBox listFolders;

        /// <summary>
        /// Never null, because the setter turns null into an empty string. Load treats that empty
        /// string as a missing folder.
        /// </summary>
        private string selected_path = "";

        public FolderBrowserForm()
        {
            InitializeComponent();
        }

        public string SelectedPath
        {
            get
            {
                return selected_path;
            }
            set
            {
                selected_path = value == null ? "" : value;
            }
        }

        /// <summary>
        /// Clearing the path makes the next Load start at the root.
        /// </summary>
        public void Reset()
        {
            selected_path = "";
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuOK = new System.Windows.Forms.MenuItem();
            this.menuCancel = new System.Windows.Forms.MenuItem();
            this.lPath = new System.Windows.Forms.Label();
            this.listFolders = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            //
            // mainMenu1
            //
            this.mainMenu1.MenuItems.Add(this.menuOK);
            this.mainMenu1.MenuItems.Add(this.menuCancel);
            //
            // menuOK
            //
            this.menuOK.Text = "OK";
            this.menuOK.Click += new System.EventHandler(this.menuOK_Click);
            //
            // menuCancel
            //
            this.menuCancel.Text = "Cancel";
            this.menuCancel.Click += new System.EventHandler(this.menuCancel_Click);
            //
            // lPath
            //
            this.lPath.Location = new System.Drawing.Point(8, 8);
            this.lPath.Name = "lPath";
            this.lPath.Size = new System.Drawing.Size(224, 32);
            //
            // listFolders
            //
            this.listFolders.Location = new System.Drawing.Point(8, 44);
            this.listFolders.Name = "listFolders";
            this.listFolders.Size = new System.Drawing.Size(224, 210);
            this.listFolders.TabIndex = 0;
            this.listFolders.Click += new System.EventHandler(this.listFolders_Click);
            //
            // FolderBrowserForm
            //
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.listFolders);
            this.Controls.Add(this.lPath);
            this.Menu = this.mainMenu1;
            this.Name = "FolderBrowserForm";
            this.Text = "Select Folder";
            this.Resize += new System.EventHandler(this.FolderBrowserForm_Resize);
            this.Load += new System.EventHandler(this.FolderBrowserForm_Load);
            this.ResumeLayout(false);
        }
        #endregion

        private void FolderBrowserForm_Load(object sender, System.EventArgs e)
        {
            if (!Directory.Exists(selected_path))
                selected_path = Path.GetPathRoot(Path.GetFullPath("."));
            ShowFolder(selected_path);
        }

        private void FolderBrowserForm_Resize(object sender, System.EventArgs e)
        {
            // Keeps equal side margins: with the form 240 wide and the controls at x = 8, each
            // control is 224 wide. The list reaches down to 8 pixels above the bottom.
            lPath.Width = this.Width - lPath.Left * 2;
            listFolders.Width = this.Width - listFolders.Left * 2;
            listFolders.Height = this.Height - listFolders.Top - 8;
        }

        private void ShowFolder(string path)
        {
            selected_path = Path.GetFullPath(path);
            lPath.Text = selected_path;
            listFolders.Items.Clear();
            // A root has no parent, so no ".." entry is offered there.
            if (Directory.GetParent(selected_path) != null)
                listFolders.Items.Add("..");
            try
            {
                // A folder that can't be read throws here. The exception is swallowed, and the
                // list then holds at most "..".
                foreach (string d in Directory.GetDirectories(selected_path))
                    listFolders.Items.Add(Path.GetFileName(d));
            }
            catch (Exception) { }
        }

        private void listFolders_Click(object sender, System.EventArgs e)
        {
            // A tap below the last item leaves nothing selected.
            if (listFolders.SelectedIndex < 0)
                return;
            string name = (string)listFolders.SelectedItem;
            if (name == "..")
                ShowFolder(Directory.GetParent(selected_path).FullName);
            else
                ShowFolder(Path.Combine(selected_path, name));
        }

        private void menuOK_Click(object sender, System.EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void menuCancel_Click(object sender, System.EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
