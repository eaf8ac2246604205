// Stand-in for the Vista dialog library that the game's file browser calls. Each dialog shows the
// matching System.Windows.Forms dialog; its members have the names and signatures of that dialog's,
// as VBridgerPatch only changes the declaring type of the references to them.
using System.Windows.Forms;

namespace VistaDialogs
{
    public class VistaFileDialog
    {
        readonly OpenFileDialog dialog = new OpenFileDialog();

        public string Title { set { dialog.Title = value; } }
        public string Filter { set { dialog.Filter = value; } }
        public bool Multiselect { set { dialog.Multiselect = value; } }
        public string[] FileNames { get { return dialog.FileNames; } }

        public DialogResult ShowDialog(IWin32Window owner) { return dialog.ShowDialog(owner); }
    }

    public class VistaOpenFileDialog : VistaFileDialog { }

    public class VistaFolderBrowserDialog
    {
        readonly FolderBrowserDialog dialog = new FolderBrowserDialog();

        public string Description { set { dialog.Description = value; } }
        public string SelectedPath { get { return dialog.SelectedPath; } }

        public DialogResult ShowDialog(IWin32Window owner) { return dialog.ShowDialog(owner); }
    }
}
