using System.IO;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Asks for a folder, starting in the current one when it exists; false when the person cancels.
    /// </summary>
    internal static class ExplorerFolderPicker
    {
        internal static bool TrySelectFolder(IWin32Window owner, string initialFolder, out string selectedFolder)
        {
            selectedFolder = null;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { ShowNewFolderButton = true })
            {
                if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder)) dialog.SelectedPath = initialFolder;
                if (dialog.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return false;
                selectedFolder = dialog.SelectedPath;
                return true;
            }
        }
    }
}
