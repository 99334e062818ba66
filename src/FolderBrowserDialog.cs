/*
 * Wraps one FolderBrowserForm, created in the constructor, behind a CommonDialog subclass.
 * Showing, resetting, the selected path and disposal are all forwarded to that single form
 * instance.
 */
using System.Windows.Forms;

namespace PelraRa
{
    public partial class FolderBrowserDialog : CommonDialog
    {
        public FolderBrowserDialog()
        {
            this.m_dialog = new FolderBrowserForm();
        }

        public DialogResult ShowDialog()
        {
            return this.m_dialog.ShowDialog();
        }

        public override void Reset()
        {
            this.m_dialog.Reset();
        }

        public string SelectedPath
        {
            get
            {
                return this.m_dialog.SelectedPath;
            }
            set
            {
                this.m_dialog.SelectedPath = value;
            }
        }
        /// <summary>
        /// Disposes only the wrapped form; any member called after this acts on a disposed form.
        /// </summary>
        public void Dispose()
        {
            this.m_dialog.Dispose();
        }
    }
}
