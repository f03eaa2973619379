/*
 * View model for the user options window that edits the fields of a UserOptionsAquaAeroModel
 * directly. Its commands open the customization folder through the shell or pick a new folder.
 * IsMcpViewOnly and IsMcpAllowChanges are opposite views of the single McpReadOnly flag. OK runs
 * CheckSavePath, then either sets DialogResult to true or calls FocusAndSelectTextBox. Nothing
 * here calls Model.Save.
 */
using ZallaNix.Customization;
using System.Windows;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public class UserOptionsAquaAeroViewModel : ViewModelBase
    {
        public UserOptionsAquaAeroModel Model;
        public UserOptionsAquaAeroViewModel(UserOptionsAquaAeroModel m)
        {
            Model = m;
            OpenCustomizationPath_Click = new RelayCommand(OpenCustomizationPath);
            SelectCustomizationFolder_Click = new RelayCommand(SelectCustomizationFolder);
        }

        public string WindowTitle => "AeroAquaBIM User Options";

        /// <summary>Explains what the customization folder is for.</summary>
        public string CustomizationHint => "Where customization files are kept. Point every user in an office at one shared folder to share them.";

        public ICommand OpenCustomizationPath_Click { get; set; }
        public void OpenCustomizationPath(object obj)
        {
            // A path that doesn't exist does nothing. UseShellExecute opens the folder with the
            // shell's default handler.
            if (System.IO.Directory.Exists(CustomizationPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CustomizationPath) { UseShellExecute = true });
            }
        }

        public ICommand SelectCustomizationFolder_Click { get; set; }
        public void SelectCustomizationFolder(object obj)
        {
            // The picker starts at the current path. A null result means it was cancelled, and the
            // path is kept.
            string path = DMUtil.PickFolder("Select the customization folder", Model.CustomizationPath);
            if (path != null)
            {
                CustomizationPath = path;
                // The CustomizationPath setter raises no notification, so the bound box is
                // refreshed here.
                RaisePropertyChanged("CustomizationPath");
            }
        }

        private bool? _dialogResult = null;
        /// <summary>
        /// Raising the change lets the view react when OK sets this to true.
        /// </summary>
        public bool? DialogResult
        {
            get => _dialogResult;
            set
            {
                _dialogResult = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        public string CustomizationPath
        {
            get { return this.Model.CustomizationPath; }
            set { this.Model.CustomizationPath = value; }
        }

        /// <summary>True when MCPs are view only.</summary>
        public bool IsMcpViewOnly
        {
            get { return this.Model.McpReadOnly; }
            set { this.Model.McpReadOnly = value; }
        }

        /// <summary>
        /// The inverse of IsMcpViewOnly: setting this to true stores McpReadOnly as false.
        /// </summary>
        public bool IsMcpAllowChanges
        {
            get { return !this.Model.McpReadOnly; }
            set { this.Model.McpReadOnly = !value; }
        }

        /// <summary>Set by the window: focuses and selects the customization path box when OK finds a problem.</summary>
        public System.Action FocusAndSelectTextBox { get; set; }

        private ICommand _cmdOK;
        /// <summary>
        /// The command is built on first read and reused after that.
        /// </summary>
        public ICommand CmdOK => _cmdOK ?? (_cmdOK = new RelayCommand(p => OkClick()));

        private void OkClick()
        {
            if (CheckSavePath())
            {
                DialogResult = true;
            }
            else
            {
                FocusAndSelectTextBox?.Invoke();
            }
        }

        /// <summary>Checks the customization path, warning when it is the backup folder.</summary>
        private bool CheckSavePath()
        {
            // A missing folder is an error with no way to continue, and OK stays on the window.
            if (!System.IO.Directory.Exists(CustomizationPath))
            {
                DMUtil.MessageBoxError("Customization path does not exist.");
                return false;
            }
            // The path is compared with the value that RegGetLMStr reads under
            // "sCustomizationPath". The comparison uses full paths with trailing backslashes
            // removed and ignores case, so "C:\Cust\" matches "c:\cust".
            string backup = DMUtil.RegGetLMStr("sCustomizationPath");
            if (!string.IsNullOrWhiteSpace(backup) && string.Equals(
                System.IO.Path.GetFullPath(CustomizationPath).TrimEnd('\\'),
                System.IO.Path.GetFullPath(backup).TrimEnd('\\'), System.StringComparison.OrdinalIgnoreCase))
            {
                //Saving beside AeroAquaBIM's own backup files means changes would be lost at the next update.
                int option = DMUtil.DoTaskDialog("Backup Customization Folder Selected",
                    "You selected the customization backup folder for AeroAquaBIM.\n\nThe files in this folder will be modified when a new version of AeroAquaBIM is installed.\n\nChanges you make will not be saved.",
                    "Use this folder. Any changes made to customization files will be lost.",
                    "Choose a different folder. I want to be able to make changes to customization files.", 2, false);
                if (option == 2)     //2 = The second option - do not use this folder
                {
                    return false;
                }
            }
            // Reached when the path exists and is either not the backup folder or the user chose
            // to keep it.
            return true;
        }
    }
}
