/*
 * A licence activation window: it prefills the email with DMUtil.RegGetStr("email"), lets
 * DMLicense.btnActivate_Click read its fields and move the focus through ILicenseActivateDialog,
 * and closes once that handler calls CloseDialog.
 */
using System.Windows;
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    /// <summary>Enter a licence ID (with its activation password) or a licence code; Activate installs it.</summary>
    public partial class LicenseActivateView : Window, ILicenseActivateDialog
    {
        public LicenseActivateView(Document doc)
        {
            InitializeComponent();
            txtEmail.Text = DMUtil.RegGetStr("email");
        }

        public string EmailText => txtEmail.Text.Trim();
        public string LicenseCodeText => txtLicenseCode.Text.Trim();
        /// <summary>
        /// The password is not trimmed like the other fields, so its spaces count.
        /// </summary>
        public string PasswordText => txtPassword.Password;

        public void FocusAndSelectLicenseCode()
        {
            txtLicenseCode.Focus();
            txtLicenseCode.SelectAll();
        }

        public void FocusAndSelectPassword()
        {
            txtPassword.Focus();
            txtPassword.SelectAll();
        }

        /// <summary>
        /// Setting DialogResult closes the window, so it must have been opened with ShowDialog.
        /// </summary>
        public void CloseDialog() => DialogResult = true;

        private void Activate_Click(object sender, RoutedEventArgs e) => DMLicense.btnActivate_Click(this);
    }
}
