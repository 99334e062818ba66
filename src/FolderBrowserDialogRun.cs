using System;
using System.Windows.Forms;

namespace PelraRa
{
    /// <summary>
    /// The part of FolderBrowserDialog that holds the inner form and runs it for CommonDialog.
    /// </summary>
    public partial class FolderBrowserDialog
    {
        private FolderBrowserForm m_dialog;

        protected override bool RunDialog(IntPtr hwndOwner)
        {
            return this.m_dialog.ShowDialog() == DialogResult.OK;
        }
    }
}
