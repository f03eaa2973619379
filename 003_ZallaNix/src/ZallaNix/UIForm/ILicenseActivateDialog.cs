namespace ZallaNix.UIForm
{
    /// <summary>The licence activation dialog as DMLicense.btnActivate_Click reads and answers it.</summary>
    public interface ILicenseActivateDialog
    {
        string EmailText { get; }
        string LicenseCodeText { get; }
        string PasswordText { get; }

        void FocusAndSelectLicenseCode();
        void FocusAndSelectPassword();

        /// <summary>Closes the dialog once a licence is installed.</summary>
        void CloseDialog();
    }
}
