using Xunit;
using ZallaNix;
using ZallaNix.UIForm;

namespace AeroAquaBIM.Tests;

// The licence decisions with the stand-in SDKs: the licence server refuses every call and no licence code validates.
// DMLicense's full check (CheckLicense) names the WPF activation window, so it can't run here; these are its entry
// points that show none. The licence files live in the user's application data, here a fresh folder per test; the
// collection runs alone, as it points those folders elsewhere while it runs.
[Collection("Licence")]
public sealed class LicenceTests : IDisposable
{
    /// <summary>
    /// On Linux, .NET takes the application data folders from these variables. Their old values are
    /// saved here and put back in Dispose.
    /// </summary>
    static readonly string[] DataFolders = ["XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    readonly Dictionary<string, string?> _saved = DataFolders.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public LicenceTests()
    {
        // A new folder for each test, so no licence file written by an earlier test is found.
        string home = Directory.CreateTempSubdirectory("aab-licence-").FullName;
        foreach (string v in DataFolders)
            Environment.SetEnvironmentVariable(v, Path.Combine(home, v));
        // Load runs after the variables are set, so it reads the new, empty folders.
        DMLicense.Load();
    }

    public void Dispose()
    {
        foreach (var (v, value) in _saved)
            Environment.SetEnvironmentVariable(v, value);
    }

    [Fact]
    public void Without_a_licence_on_the_computer_the_user_is_not_licensed()
    {
        // No server call has been made yet, so there is no last error.
        Assert.Null(DMLicense.pp.LastError);
        Assert.Null(DMLicense.cl.LicenseCode);
        Assert.False(DMLicense.TryVerifyLicenseSilently());

        DMLicense.RefreshTrialState();
        Assert.False(DMLicense.IsTrial);
        Assert.Equal("License is not currently installed.", DMLicense.GetExpirationText());
    }

    [Fact]
    public void A_refused_refresh_falls_back_to_the_local_licence_and_with_none_refuses()
    {
        string content = "";
        Assert.False(DMLicense.pp.RefreshLicense(WebServiceHelper.m_XmlLicenseFileServiceUrl, ref content));
        Assert.Equal(9101, DMLicense.pp.LastError.ErrorNumber);
        Assert.Contains("localhost", DMLicense.pp.LastError.ToString());

        // With no local licence to fall back on, the fallback also refuses.
        Assert.False(DMLicense.UseFallbackLicense(new DateTime(2026, 11, 30), null!, "Error refreshing your license.",
            "Refresh Error", "refresh_failed", DMLicense.pp.LastError));
        Assert.False(DMLicense.TryVerifyLicenseSilently());
    }

    [Fact]
    public void A_licence_ID_is_refused_by_the_server_and_a_licence_code_does_not_validate()
    {
        var byId = new ActivateDialog { LicenseCodeText = "123456", PasswordText = "password" };
        // A six-digit ID with a password goes to the server, which refuses it; the dialog stays
        // open for another try.
        DMLicense.btnActivate_Click(byId);
        Assert.Equal(9101, DMLicense.pp.LastError.ErrorNumber);
        Assert.False(byId.Closed);

        var byCode = new ActivateDialog { LicenseCodeText = "FgKAgFN4q6orYNEBAQABBxAH" };
        // The code does not validate, so the dialog stays open, focus returns to the code field
        // and no licence file is written.
        DMLicense.btnActivate_Click(byCode);
        Assert.Equal((false, true), (byCode.Closed, byCode.CodeSelected));
        Assert.False(File.Exists(DMLicense.cl.FileStoragePath));
        Assert.False(DMLicense.TryVerifyLicenseSilently());
    }

    /// <summary>
    /// Records what DMLicense asks of the activation dialog, so no window is shown.
    /// </summary>
    sealed class ActivateDialog : ILicenseActivateDialog
    {
        public string EmailText { get; init; } = "";
        public string LicenseCodeText { get; init; } = "";
        public string PasswordText { get; init; } = "";
        public bool Closed { get; private set; }
        public bool CodeSelected { get; private set; }
        public void FocusAndSelectLicenseCode() => CodeSelected = true;
        public void FocusAndSelectPassword() { }
        public void CloseDialog() => Closed = true;
    }
}

/// <summary>
/// Environment variables are shared by the whole process, so this collection must not run beside
/// any other test.
/// </summary>
[CollectionDefinition("Licence", DisableParallelization = true)]
public class LicenceCollection { }
