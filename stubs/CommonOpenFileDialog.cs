//
// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack), which no registry here serves.
//  Only the members that MainWindow calls; the folder is chosen with
//  .NET Framework's own folder picker, System.Windows.Forms.FolderBrowserDialog.
//
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog dialog = new FolderBrowserDialog();

        public string Title { get; set; }
        /// <summary>
        /// Ignored: this stub always picks folders; the library picks files when false.
        /// </summary>
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; private set; }

        //
        // フォルダ選択ダイアログの表示(InitialDirectory から開く)
        //
        public CommonFileDialogResult ShowDialog()
        {
            dialog.Description = Title;
            dialog.SelectedPath = InitialDirectory;
            if (dialog.ShowDialog() != DialogResult.OK)
                return CommonFileDialogResult.Cancel;

            FileName = dialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
            dialog.Dispose();
        }
    }
}
