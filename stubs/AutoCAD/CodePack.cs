// Stand-in for WindowsAPICodePack's common file dialog (Microsoft.WindowsAPICodePack.Dialogs), used as a folder picker.
using System;
using AutoCADStandIn;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None = 0, Ok = 1, Cancel = 2 }

    /// <summary>ShowDialog takes the folder from the next line of Host.Input; an empty line or the end of input cancels.</summary>
    public class CommonOpenFileDialog : IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            string line = Host.Prompt(IsFolderPicker ? "\nSelect Folder: " : "\nSelect File: ");
            if (string.IsNullOrWhiteSpace(line)) return CommonFileDialogResult.Cancel;
            FileName = line.Trim();
            return CommonFileDialogResult.Ok;
        }

        public void Dispose() { }
    }
}
