/*
 * Holds the state of the customization import/export dialog: the chosen file path, whether project
 * options are included, and for an import, what the chosen file holds. The constructor picks a
 * starting path from the last file used and places a bare file name in the project folder. Every
 * change to FileLocation re-reads the file, so Contents, ProjectOptionsEnabled and
 * IncludeProjectOptions follow the path. Check is called before the dialog is accepted and reports
 * the first problem it finds, including a read error that ReadFile kept earlier.
 */
using ZallaNix.PipeSizing;
using Microsoft.Win32;
using System;
using System.IO;

namespace ZallaNix.UIForm
{
    /// <summary>Import or export a pipe-sizing customization file.</summary>
    public class CustomizationTransferAquaAeroViewModel : ViewModelBase
    {
        public CustomizationTransferAquaAeroViewModel(bool import, string projectFolder, string lastFile)
        {
            Import = import;
            // With no last file, a default file name with no folder is used, so the next step
            // joins it to the project folder.
            string location = string.IsNullOrWhiteSpace(lastFile) ? "abim-customization-export.abimc" : lastFile;
            try
            {
                // A bare name such as "a.abimc" has an empty directory part and becomes
                // projectFolder\a.abimc, or blank when no project folder is given. A path that
                // Path rejects with ArgumentException is also made blank.
                if (string.IsNullOrEmpty(Path.GetDirectoryName(location)))
                    location = string.IsNullOrEmpty(projectFolder) ? "" : Path.Combine(projectFolder, location);
            }
            catch (ArgumentException)
            {
                location = "";
            }

            if (import && !File.Exists(location)) location = ""; //No previous file to reach for.
            _fileLocation = location;
            // ReadFile returns at once for an export; for an import it fills Contents before the
            // window binds to it.
            ReadFile();
        }

        public bool Import { get; }

        public string DialogTitle => Import ? "Import Customization" : "Export Customization";

        /// <summary>What the chosen file holds. Only read for an import.</summary>
        public CustomizationTransfer.Contents Contents { get; private set; }

        private string _fileLocation;
        public string FileLocation
        {
            get => _fileLocation;
            set
            {
                _fileLocation = value;
                RaisePropertyChanged("FileLocation");
                RaisePropertyChanged("CanOK");
                ReadFile();
            }
        }

        private bool _includeProjectOptions = true;
        public bool IncludeProjectOptions
        {
            // Reads false whenever project options can't be included, whatever the tick says, so
            // Check treats a disabled box as unticked.
            get => _includeProjectOptions && ProjectOptionsEnabled;
            set
            {
                _includeProjectOptions = value;
                RaisePropertyChanged("IncludeProjectOptions");
            }
        }

        /// <summary>For an import, only when the file holds project options.</summary>
        public bool ProjectOptionsEnabled => Import ? Contents?.Include.Contains("projectOptions") == true : true;

        /// <summary>
        /// Only tests for a non-blank path; Check does the fuller tests.
        /// </summary>
        public bool CanOK => !string.IsNullOrWhiteSpace(_fileLocation);

        private string readProblem;

        /// <summary>
        /// Contents and readProblem are reset first, so a missing or unreadable file leaves
        /// Contents null. Only the three listed exception types are caught, and their message is
        /// kept for Check; any other exception propagates. Both notifications follow because both
        /// properties depend on Contents.
        /// </summary>
        private void ReadFile()
        {
            if (!Import) return;
            Contents = null;
            readProblem = null;
            try
            {
                if (File.Exists(_fileLocation)) Contents = CustomizationTransfer.Read(_fileLocation);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
            {
                readProblem = ex.Message;
            }
            RaisePropertyChanged("ProjectOptionsEnabled");
            RaisePropertyChanged("IncludeProjectOptions");
        }

        public void Browse()
        {
            // If Path rejects the current text, folder and name stay null, so the dialog opens
            // with an empty file name and its own default folder.
            string folder = null, name = null;
            try { folder = Path.GetDirectoryName(_fileLocation); name = Path.GetFileName(_fileLocation); } catch (ArgumentException) { }

            FileDialog dialog = Import ? (FileDialog)new OpenFileDialog { CheckFileExists = true }
                                       : new SaveFileDialog { OverwritePrompt = true };
            dialog.Filter = "ABIM Customization (*.abimc)|*.abimc|All files (*.*)|*.*";
            // A blank path suggests the default file name; otherwise the current file's name is
            // offered.
            dialog.FileName = string.IsNullOrWhiteSpace(_fileLocation) ? "abim-customization-export.abimc" : name ?? "";
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) dialog.InitialDirectory = folder;
            if (dialog.ShowDialog() == true) FileLocation = dialog.FileName;
        }

        /// <summary>Null if it can be carried out, otherwise what is wrong.</summary>
        public string Check()
        {
            // The tests run in order and the first failure wins: blank path, a folder, then for an
            // import the file's existence, any read error, and finally the project-options tick.
            if (string.IsNullOrWhiteSpace(_fileLocation)) return "Choose a file.";
            if (Directory.Exists(_fileLocation)) return "The file location is a folder. Choose a file.";
            if (Import)
            {
                if (!File.Exists(_fileLocation)) return "\"" + _fileLocation + "\" doesn't exist.";
                if (readProblem != null) return readProblem;
                if (!IncludeProjectOptions) return "Nothing is ticked to import.";
            }
            else if (!IncludeProjectOptions)
            {
                return "Nothing is ticked to export.";
            }
            return null;
        }
    }
}
