// Stand-in for the game's Assembly-CSharp.dll: only the file browser that VBridgerPatch rewrites,
// showing its Vista dialogs with the active window as owner.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VistaDialogs;

namespace SFB
{
    /// <summary>
    /// Each panel returns the chosen paths, with any file type and several files allowed, or an
    /// empty array unless the dialog returns OK.
    /// </summary>
    class WindowWrapper : IWin32Window
    {
        readonly IntPtr handle;
        public WindowWrapper(IntPtr handle) { this.handle = handle; }
        public IntPtr Handle { get { return handle; } }
    }

    public class StandaloneFileBrowserWindows
    {
        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();

        public string[] OpenFilePanel(string title)
        {
            var dialog = new VistaOpenFileDialog();
            dialog.Title = title;
            dialog.Filter = "All files (*.*)|*.*";
            dialog.Multiselect = true;
            if (dialog.ShowDialog(new WindowWrapper(GetActiveWindow())) != DialogResult.OK) return new string[0];
            return dialog.FileNames;
        }

        public string[] OpenFolderPanel(string title)
        {
            var dialog = new VistaFolderBrowserDialog();
            dialog.Description = title;
            if (dialog.ShowDialog(new WindowWrapper(GetActiveWindow())) != DialogResult.OK) return new string[0];
            return new[] { dialog.SelectedPath };
        }
    }
}
