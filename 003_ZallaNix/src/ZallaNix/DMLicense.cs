/*
 * Decides whether the add-in may run inside Revit by combining two licensing libraries. A
 * Protection PLUS license (node-locked, or floating with a network session) is refreshed from a
 * web service and validated. A CryptoLicensing license covers trials, permanent licenses, and a
 * day-limited safety license that stands in when the Protection PLUS check fails. CheckJustLicense
 * loads both licenses, refreshes and validates the Protection PLUS one, and opens or resumes a
 * floating session when needed; otherwise it falls through to UseFallbackLicense, grace-period
 * dialogs, trial start or the activation window. Its verdict and trial, grace and lapsed flags
 * live in static fields that the silent recheck, demo-value helpers and analytics read.
 * CreateLicense must have run before cl or pp is touched; most public entry points call it
 * themselves.
 */
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.Licensing.Local;
using com.softwarekey.Client.Licensing.Network;
using LogicNP.CryptoLicensing;
using ZallaNix.UIForm;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using com.softwarekey.Client.WebService;
using com.softwarekey.Client.WebService.XmlPublicService;
using com.softwarekey.Client.WebService.XmlNetworkFloatingService;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Globalization;

namespace ZallaNix
{
    [System.Reflection.Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class DMLicense
    {
        // See https://www.softwarekeygo.com/kb/263/getting-started-with-.net-protection-plus-5-fa58eecb/
        internal static CryptoLicense cl;
        /// <summary>
        /// Protection PLUS license; it is replaced by a fresh instance after online activation and
        /// set to null by Remove, so the next CreateLicense builds a new one.
        /// </summary>
        internal static ProtectionPLUSLicense pp;

        /// <summary>
        /// Floating network session; it is non-null only while a seat is held or being opened, and
        /// CloseNetworkSession rebuilds it from the certificate file when it is null so the server
        /// seat can still be released.
        /// </summary>
        internal static NetworkSession session = null;
        /// <summary>
        /// Once a session has validated, ValidateNetworkSession treats up to four later validation
        /// failures in a row as passing; the fifth resets this flag and the counter and reports the
        /// error.
        /// </summary>
        internal static bool NetworkSessionValidated = false;
        internal static int NetworkSessionFails = 0;

        /// <summary>
        /// Set by UseFallbackLicense when a valid CryptoLicensing code backs up a failed Protection
        /// PLUS check; NoteTrialLicense checks it so a day-limited safety code is not mistaken for
        /// a trial.
        /// </summary>
        internal static bool bUsingSafety = false;
        internal static string sSafetyLicenseReason = "";

        /// <summary>
        /// Cached verdict of the last full check; TryVerifyLicenseSilently only trusts it while
        /// true, and activation resets it to false so the next check runs in full.
        /// </summary>
        static bool bLicensed = false;
        static bool bFloating = false;
        public static bool IsDemo = false;
        public static bool IsTrialLicense = false;
        public static int TrialLicenseDaysRemaining = 0;
        /// <summary>
        /// Stays at MaxValue until NoteTrialLicense sets a real date, so the trial-expiry test in
        /// TryVerifyLicenseSilently cannot trip for a non-trial license.
        /// </summary>
        static DateTime dtTrialLicenseExpires = DateTime.MaxValue;
        public static bool IsInGracePeriod = false;
        public static int GraceDaysRemaining = 0;
        public static DateTime GraceExpiredOn = DateTime.MinValue;
        public static bool IsLapsedLicense = false;
        /// <summary>
        /// Initialized at load; the forced-seat paths reset it to now, so TryVerifyLicenseSilently
        /// accepts the session without polling for the next 300 seconds.
        /// </summary>
        static DateTime dtRecheckFloating = DateTime.UtcNow;

        /// <summary>
        /// Days since the Protection PLUS signature date after which CheckJustLicense asks the
        /// server to refresh the license file; 7 means a license signed 8 days ago is refreshed.
        /// </summary>
        static int iRefreshFrequency = 7;
        static int iRefreshRequired = 14;
        /// <summary>
        /// Grace windows in days past the end date: under 7 days the license keeps working
        /// silently, from 7 to 14 days a warning dialog appears, and at 15 or more the license
        /// counts as lapsed.
        /// </summary>
        static int iExpirationShortGracePeriod = 7;
        static int iExpirationLongGracePeriod = 15;

        const string sTrialLicenseCode = "<TRIAL_LICENSE_CODE>";
        public const int TrialDays = 14;
        /// <summary>
        /// Registry value names: the first holds the date a trial was started (blank means no trial
        /// used yet), the second the trial expiry as yyyy-MM-dd or blank.
        /// </summary>
        const string sRegTrialStarted = "TrialStarted";
        const string sRegMcpTrialExpires = "McpTrialExpires";

        /// <summary>
        /// Appended to values while in demo mode; RealValue strips it again, and DemoLines uses its
        /// trimmed form on a line of its own.
        /// </summary>
        public static string DemoSuffix = " (AeroAquaBIM Trial)";
        /// <summary>
        /// GUIDs of parameters whose values get the demo suffix; DemoValue(Guid, string) only tests
        /// membership.
        /// </summary>
        static readonly HashSet<Guid> setDemoParameters = new HashSet<Guid>();

        public const string sMarkDocConfiguredTransaction = "MarkDocConfigured";
        static List<Tuple<Document, DateTime>> listDocConfigure = new List<Tuple<Document, DateTime>>();

        public static string purchaseURL = "https://www.vendor.example/aeroaquabim";
        public static string licenseRequestURL = "https://www.vendor.example/aeroaquabim/license-request";

        /// <summary>
        /// Counts nested CheckJustLicense calls; the dialog paths call it recursively, and the
        /// counter lets analytics update only when the outermost call finishes.
        /// </summary>
        static int iLicenseCheckDepth = 0;

        public static string TrialNotice(DateTime lastDay)
        {
            // Formatted with the invariant culture so the month name is English regardless of the
            // user's locale.
            string sLastDay = lastDay.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
            // Compares against today's date, so on the last day itself the text still says the
            // trial is running; from the next day on it says the trial ended.
            return (DateTime.Today > lastDay
                ? ("AeroAquaBIM trial ended " + sLastDay + ".")
                : ("AeroAquaBIM is in trial mode, ends " + sLastDay + "."))
                + "\n\n" + PurchaseNotice;
        }

        public static string PurchaseNotice
        {
            get
            {
                // Combines the purchase link with the menu path of the license-update command so
                // every notice tells the user both how to buy and how to install.
                return "Purchase online at " + purchaseURL + "."
                    + "\n\nInstall a purchased license using the " + DMUtil.sMenuHelp + "->Help->Update License command.";
            }
        }

        /// <summary>
        /// True only while no trial start date is stored; StartTrialLicense writes that date and
        /// Remove blanks it, which makes a trial available again.
        /// </summary>
        public static bool IsTrialAvailable => DMUtil.RegGetStr(sRegTrialStarted) == "";

        public static DateTime TrialExpiresOn
        {
            get
            {
                // Parses exactly yyyy-MM-dd with the invariant culture, matching what
                // NoteMcpTrialState writes; a blank or malformed value yields MinValue.
                if (DateTime.TryParseExact(DMUtil.RegGetStr(sRegMcpTrialExpires), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime dtExpires))
                    return dtExpires;

                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// True either for demo mode or for a CryptoLicensing license that NoteTrialLicense marked
        /// as usage-day limited.
        /// </summary>
        public static bool IsTrial => IsDemo || IsTrialLicense;

        public static string DemoValue(Guid guidParameter, string realValue)
        {
            // Parameters outside the demo set pass through unchanged even in demo mode.
            if (!setDemoParameters.Contains(guidParameter))
                return realValue;

            return DemoValue(realValue);
        }

        public static string DemoValue(string realValue)
        {
            // Outside demo mode, and for null or empty input, the value is returned as given.
            if (!IsDemo || string.IsNullOrEmpty(realValue))
                return realValue;

            // Skipping values that already end with the suffix keeps repeated calls from stacking
            // it; "Pump" becomes "Pump" plus the suffix once, and a second call returns it
            // unchanged.
            if (realValue.EndsWith(DemoSuffix, StringComparison.Ordinal))
                return realValue;

            return realValue + DemoSuffix;
        }

        public static string RealValue(string markedValue)
        {
            // Works regardless of IsDemo, so values marked during a trial can be cleaned after a
            // license is installed; null, empty or unmarked input is returned as given.
            if (string.IsNullOrEmpty(markedValue) || !markedValue.EndsWith(DemoSuffix, StringComparison.Ordinal))
                return markedValue;

            // Cuts exactly the suffix length from the end: a 4-character value plus the suffix
            // comes back as those 4 characters.
            return markedValue.Substring(0, markedValue.Length - DemoSuffix.Length);
        }

        public static string DemoLines(string realValue)
        {
            if (!IsDemo || string.IsNullOrEmpty(realValue))
                return realValue;

            // Uses the suffix without its leading space because the marker goes on its own line
            // rather than after the value.
            string sMarker = DemoSuffix.Trim();
            if (realValue.EndsWith(sMarker, StringComparison.Ordinal))
                return realValue;

            return realValue + "\n" + sMarker;
        }

        static void NoteTrialLicense()
        {
            // Only a CryptoLicensing license with a maximum usage-day count counts as a trial, and
            // never while the safety license is in use; callers reset IsTrialLicense beforehand
            // because this method only ever sets it.
            if (bUsingSafety || cl == null || !cl.HasMaxUsageDays)
                return;

            IsTrialLicense = true;
            TrialLicenseDaysRemaining = cl.RemainingUsageDays;
            DMAnalytics.SetLicenseState(true, savePending: true);
            // Turns remaining usage days into a calendar date from today: 5 remaining days today
            // gives an expiry five days from now, which TryVerifyLicenseSilently and TrialNotice
            // later compare against.
            dtTrialLicenseExpires = DateTime.Today.AddDays(TrialLicenseDaysRemaining);
            NoteMcpTrialState();
        }

        static void NoteMcpTrialState()
        {
            // Writes the expiry for a trial and a blank otherwise, so TrialExpiresOn reports
            // MinValue once a non-trial license is in place.
            DMUtil.RegPut(sRegMcpTrialExpires,
                IsTrialLicense ? dtTrialLicenseExpires.ToString("yyyy-MM-dd") : "");
        }

        static bool NoteGracePeriod(DateTime expiredOn, TimeSpan expirationLength)
        {
            IsInGracePeriod = true;
            GraceExpiredOn = expiredOn;
            // Remaining grace is counted from the long window: 10 days past the end date leaves 15
            // − 10 = 5 days. If the end date is still ahead, Days is negative and the remaining
            // count exceeds 15.
            GraceDaysRemaining = iExpirationLongGracePeriod - expirationLength.Days;
            // The return value tells the caller whether to show the warning dialog: 10 days past
            // returns true, 3 days past returns false and the license continues silently.
            return expirationLength.Days >= iExpirationShortGracePeriod;
        }

        static void NoteLapsedLicense(DateTime expiredOn)
        {
            // DemoLicenseMessage reads this flag and refuses to start a trial for a customer whose
            // license lapsed, sending them to the license-required window instead.
            IsLapsedLicense = true;
            GraceExpiredOn = expiredOn;
        }

        // Re-derive the trial/grace/lapsed state from the already-loaded license files,
        // without any server round-trip, so it can safely run on every polling timer tick.
        public static void RefreshTrialState()
        {
            // All exceptions are swallowed so a timer tick cannot throw; a failure partway leaves
            // whatever fields were already updated.
            try
            {
                CreateLicense();
                // A loadable Protection PLUS file wins over any CryptoLicensing code, and every
                // trial, grace and lapsed flag is cleared.
                if (pp.Load())
                {
                    // PP licenses are floating or perpetual, never trial.
                    IsDemo = false;
                    IsTrialLicense = false;
                    TrialLicenseDaysRemaining = 0;
                    IsInGracePeriod = false;
                    IsLapsedLicense = false;
                    DMAnalytics.SetLicenseState(false, savePending: true);
                    return;
                }

                // When the CryptoLicensing license is not valid, the flags are left as the last
                // full check set them.
                cl.Load();
                if (cl.Status == LicenseStatus.Valid)
                {
                    // Timed trial / dated license (CL)
                    IsDemo = false;
                    IsTrialLicense = false;
                    TrialLicenseDaysRemaining = 0;
                    IsInGracePeriod = false;
                    IsLapsedLicense = false;
                    NoteTrialLicense();
                    DMAnalytics.SetLicenseState(IsTrialLicense, savePending: true);

                }
            }
            catch { }
        }

        // Checks the standing license for a still-valid seat without opening any window.
        // Returns true when the user is clearly licensed and nothing needs refreshing.
        public static bool TryVerifyLicenseSilently()
        {
            // Only a verdict already established by a full check can be confirmed here; a false
            // verdict always forces the full path.
            if (!bLicensed)
                return false;

            // Trials are checked by calendar date, so a trial that ran out since the last check
            // clears the cached verdict at once.
            if (IsTrialLicense && DateTime.Today > dtTrialLicenseExpires)
            {
                bLicensed = false;
                return false;
            }

            // Node-locked licenses need no network contact, so a cached positive verdict is
            // enough.
            if (!bFloating)
                return true;

            if (session != null)
            {
                // Skips the server when the session certificate was polled within the last five
                // minutes, keeping timer ticks cheap.
                if (session.Certificate != null &&
                    DateTime.UtcNow.Subtract(session.Certificate.LastPollDate).TotalSeconds < 300)
                    return true;

                // Also skips the server for five minutes after a forced seat was taken, since that
                // session may not poll cleanly.
                if (DateTime.UtcNow.Subtract(dtRecheckFloating).TotalSeconds < 300)
                    return true;

                XmlNetworkFloatingService pubservice = new XmlNetworkFloatingService();
                pubservice.Url = WebServiceHelper.m_XmlNetworkFloatingServiceUrl;
                // Both the poll and the validation must pass; validation also counts as passing
                // during its four-failure tolerance.
                if (session.PollSession(pubservice) && ValidateNetworkSession())
                    return true;

                // Close the session so only the normal verification path can rebuild it.
                CloseNetworkSession(false);
            }

            // A floating license with no session in memory always returns false, so the full check
            // reopens it.
            return false;
        }

        // returns true if licensed
        public static bool CheckJustLicense(bool bDoDialog, UIDocument uidoc, DateTime dtReleaseDate)
        {
            // This local is separate from the static field of the same name and holds only this
            // call's result for the finally block.
            bool bLicensed = false;
            iLicenseCheckDepth++;
            try
            {
                bLicensed = CheckJustLicenseCore(bDoDialog, uidoc, dtReleaseDate);
                return bLicensed;
            }
            finally
            {
                iLicenseCheckDepth--;
                // Nested calls decrement back to at least 1, so only the outermost successful call
                // updates analytics: after an activation dialog, the inner recursive call skips it
                // and the outer call records the final trial state.
                if (bLicensed && iLicenseCheckDepth == 0)
                {
                    DMAnalytics.SetLicenseState(IsTrial, savePending: true);
                }
            }
        }

        static bool CheckJustLicenseCore(bool bDoDialog, UIDocument uidoc, DateTime dtReleaseDate)
        {
            Document doc = uidoc.Document;

            Version.Check(false, doc.Application);

            // ASSUME user is not licensed!

            if (!bDoDialog && TryVerifyLicenseSilently())
                return true;

            // never do a MessageBox w/o checking if floating license is available (don't bother user)

            CreateLicense();

            bool bIsLicensed = false;
            bool bCheckLicense = false;
            // Every trial, grace, lapsed and safety flag is reset before deciding, so state from
            // an earlier check cannot survive into this one.
            IsDemo = false;
            IsTrialLicense = false;
            TrialLicenseDaysRemaining = 0;
            IsInGracePeriod = false;
            GraceDaysRemaining = 0;
            GraceExpiredOn = DateTime.MinValue;
            IsLapsedLicense = false;
            bUsingSafety = false;
            sSafetyLicenseReason = "";

            // Set when a CryptoLicensing license with feature 1 has expired but its date does not
            // cover this release; the later expiry branches then show the expired-permanent
            // message instead of granting grace.
            bool bFallbackDayLicense = false;

            if (cl.Load())
            {
                if (cl.IsFeaturePresentEx(1) && cl.Status == LicenseStatus.Expired)
                {
                    // special fallback license (SERVER DOWN OR customer ran out service time)
                    DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);

                    // Strictly greater: a permanent license whose date is after the release date
                    // licenses this build at once, without contacting the Protection PLUS server.
                    if (cl.DateExpires > dtReleaseDate)
                    {
                        bLicensed = true;
                        NoteMcpTrialState();
                        return true;
                    }

                    bFallbackDayLicense = true;
                }
            }

            if (pp.Load())
            {
                // Identity is recorded as soon as the file loads, before refresh or validation, so
                // the registry reflects the license even when the later checks fail.
                RecordSoftwareKeyIdentity();
                bCheckLicense = true;

                // is it time to refresh license info?

                double iCheckedSinceTotalDays = DateTime.UtcNow.Subtract(pp.SignatureDate).TotalDays;
                bool bDoValidate = true;

                if (iCheckedSinceTotalDays > iRefreshFrequency || DateTime.Today > pp.EffectiveEndDate)
                {
                    string sError = "";

                    // The refreshed file is checked again in full below, because the server can
                    // change end date, seats or floating type.
                    if (pp.RefreshLicense(WebServiceHelper.m_XmlLicenseFileServiceUrl, ref sError))
                    {
                        bDoValidate = true; // must do full validation again; things may have changed :)

                        // license downloaded and verified

                        if (!pp.Save(sError))
                        {
                            DMUtil.EmailDiagnosticTaskDialog("Error Saving License File", "Error saving license file.\n\nThe software will continue to work, but this error could cause problems in the future." + pp.GetError(),
                                DMUtil.sMenuHelp + ": Saving PP License File", "There was an error saving my PP license file." + pp.GetError());

                            // do not consider this a critical error
                        }

                        // server often returns success, but with an expired data record; better load up to see if took
                        if (DateTime.Today > pp.EffectiveEndDate)
                        {
                            if (!pp.Load())
                            {
                                bDoValidate = false;

                                if (pp.LastError != null)
                                {
                                    bCheckLicense = true;
                                    bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Error loading license."
                                        + pp.GetError(), "Loading Error" + pp.GetError(), "load_failed", pp.LastError);
                                }
                                else
                                {
                                    bCheckLicense = false;

                                    // With no usable CryptoLicensing license either, a missing
                                    // code leads to the trial or license-required path, while a
                                    // present but unloadable code forces the activation window.
                                    if (!cl.Load())
                                    {
                                        if (cl.LicenseCode == null)
                                            return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);

                                        bDoDialog = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A refresh failure consults the safety license, but bDoValidate stays
                        // true, so the cached file is still validated below and that result can
                        // replace bIsLicensed.
                        bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Error refreshing your license."
                            + pp.GetError(), "Refresh Error" + pp.GetError(), "refresh_failed", pp.LastError);
                        bDoDialog = false;
                    }
                }

                if (bDoValidate)
                {
                    // always do over to better reflect possible hard site conflict situations

                    if (pp.Validate())
                    {
                        // Floating licenses need a server session with a seat; node-locked ones go
                        // to the else branch further down.
                        if (pp.IsFloating())
                        {
                            XmlNetworkFloatingService pubservice = new XmlNetworkFloatingService();
                            pubservice.Url = WebServiceHelper.m_XmlNetworkFloatingServiceUrl;

                            string sPollError = "";

                            bool bOpen;
                            bool bPolled = false;
                            bool bValidated = false;
                            string sValidateError = "";

                            // A certificate file left by an earlier run lets the add-in resume its
                            // existing session rather than take a second seat.
                            if (File.Exists(pp.sAppDataFloatingLicense))
                            {
                                // Load up existing network session certificate
                                NetworkSessionCertificate certificate = new NetworkSessionCertificate(ProtectionPLUSLicense.key, pp.sAppDataFloatingLicense, true, true);
                                session = new NetworkSession(ProtectionPLUSLicense.key, true, true,
                                    new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new NicIdentifierAlgorithm(), new ComputerNameIdentifierAlgorithm(), new HardDiskVolumeSerialIdentifierAlgorithm() }),
                                    pp.sAppDataFloatingLicense, true);

                                // A failed poll with error 9102 and extended error 5000 is retried
                                // once after five seconds; any other failure, or a failed retry,
                                // drops the session and keeps the error text in sPollError.
                                if (!session.PollSession(pubservice))
                                {
                                    // Check if AssociatedSessionID is different
                                    if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5000)
                                    {
                                        System.Threading.Thread.Sleep(5000);

                                        if (!session.PollSession(pubservice))
                                        {
                                            sPollError = pp.GetError(session.LastError);

                                            session = null;
                                        }
                                    }
                                    else
                                    {
                                        sPollError = pp.GetError(session.LastError);

                                        session = null;
                                    }
                                }
                            }
                            else
                            {
                                // questionable approach; always do complete close session when a certificate does not exist
                                CloseNetworkSession(false);
                            }

                            // A resumed session counts as open; only the open attempt below can
                            // set this to false.
                            bOpen = true;

                            // Reached when no session was resumed; the final false argument builds
                            // the session without an existing certificate so OpenSession can
                            // create a new one.
                            if (session == null)
                            {
                                // Open new connection; create new certificate file.
                                session = new NetworkSession(ProtectionPLUSLicense.key, true, true,
                                    new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new NicIdentifierAlgorithm(), new ComputerNameIdentifierAlgorithm(), new HardDiskVolumeSerialIdentifierAlgorithm() }),
                                    pp.sAppDataFloatingLicense, false);

                                // The installation name sent to the server is the user and machine
                                // name, separated by a comma.
                                if (!session.OpenSession(pp.LicenseID, pp.ActivationPassword, Environment.UserName + ", " + Environment.MachineName, pubservice))
                                {
                                    bOpen = false;

                                    // If server is down
                                    if (session.LastError.ErrorNumber == 9102)
                                    {
                                        // Check if AssociatedSessionID is different
                                        if (session.LastError.ExtendedErrorNumber == 5000)
                                        {
                                            System.Threading.Thread.Sleep(5000);
                                            bOpen = session.OpenSession(pp.LicenseID, pp.ActivationPassword, Environment.UserName + ", " + Environment.MachineName, pubservice);
                                        }
                                    }
                                }
                            }

                            // If we created a network session
                            if (session != null && bOpen)
                            {
                                bPolled = session.PollSession(pubservice);

                                if (bPolled)
                                {
                                    bValidated = ValidateNetworkSession(out sValidateError);
                                }
                                else
                                {
                                    // If server is down
                                    if (session.LastError.ErrorNumber == 9102)
                                    {
                                        // Check if AssociatedSessionID is different
                                        if (session.LastError.ExtendedErrorNumber == 5000)
                                        {
                                            System.Threading.Thread.Sleep(5000);
                                            bPolled = session.PollSession(pubservice);

                                            if (bPolled)
                                            {
                                                bValidated = ValidateNetworkSession(out sValidateError);
                                            }
                                        }
                                    }
                                }
                            }

                            // ready to go!!!

                            if (session != null && bOpen && bPolled && bValidated)
                            {
                                pp.SaveCertificate(session);

                                // A good check refreshes the safety license, so its offline day
                                // count starts over.
                                SetFallbackLicense();
                                bFloating = true;
                                bIsLicensed = true;
                                bCheckLicense = true;
                            }
                            else
                            {
                                if (session == null)
                                {
                                    bFloating = false;
                                    bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Error getting floating license session.", "Floating License Session Error", "floating_session_failed", null);

                                    bDoDialog = false;
                                }
                                else
                                {
                                    // Error 9102 with extended error 5019 uses the same grace
                                    // rules as the node-locked 9203 branch below, based on the
                                    // Protection PLUS end date.
                                    if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5019)
                                    {
                                        // date expired on permanent
                                        if (!bFallbackDayLicense)
                                        {
                                            // must check actual dates in an attempt to minimize "not valid yet" error
                                            TimeSpan ts = DateTime.Today - pp.EffectiveEndDate;

                                            // Example: 20 days past the end date is at least 15,
                                            // so the license is lapsed and no trial is offered; 10
                                            // days past shows the warning with 5 days left; 3 days
                                            // past continues silently.
                                            if (ts.Days >= iExpirationLongGracePeriod)
                                            {
                                                NoteLapsedLicense(pp.EffectiveEndDate);
                                                return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);
                                            }

                                            if (NoteGracePeriod(pp.EffectiveEndDate, ts))
                                            {
                                                // grace period license use; normally just continue (this failed on polling once and did not appear angry)
                                                TaskDialog td = new TaskDialog("AeroAquaBIM");
                                                td.TitleAutoPrefix = false;
                                                td.MainInstruction = "Temporary License State, " + GraceDaysRemaining.ToString() + " Days Remaining";
                                                td.MainContent = "Our license server is reporting that your license expired on " + pp.EffectiveEndDate.ToShortDateString()
                                                    + ".\n\nIt is possible you are seeing this message in error.\n\nContact us and we can help you resolve the problem."
                                                    + "\n\nYou can continue to work while your license is in this temporary state."
                                                    + "\n\nLicense ID: " + pp.LicenseID.ToString() + " (Error 1)"
                                                    + "\n\nPhone number: 555-010-0199 x2";
                                                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send email to ask for help");
                                                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                                                td.CommonButtons = TaskDialogCommonButtons.Close;
                                                td.DefaultButton = TaskDialogResult.Close;
                                                TaskDialogResult tdResult = td.Show();
                                                if (tdResult == TaskDialogResult.CommandLink1)
                                                {
                                                    DMUtil.EmailTaskDialog("License has expired.", "", DMUtil.sMenuHelp + ": Expired License",
                                                        "My " + DMUtil.sMenuHelp + " license is marked expired. Can you update the license if I have paid or provide me billing details so I can pay?\n\nLicense ID: "
                                                        + pp.LicenseID.ToString() + "\n\nExpiration Error Code 1\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
                                                }
                                            }
                                            // Returns directly rather than through the
                                            // bCheckLicense branch, so NoteMcpTrialState is not
                                            // called on this path.
                                            bLicensed = true;
                                            return true;
                                        }
                                        else
                                        {
                                            return ExpiredPermanentLicenseMessage(bDoDialog, uidoc, dtReleaseDate, "CheckJustLicense 1");
                                        }
                                    }
                                    else if (session.LastError.ErrorNumber == 9102 && session.LastError.ExtendedErrorNumber == 5028)
                                    {
                                        // The no-seats dialog appears only when polling the saved
                                        // certificate had already failed; otherwise the count is
                                        // suspect and the diagnostic branch below runs instead.
                                        if (sPollError != "")
                                        {
                                            TaskDialog td = new TaskDialog("AeroAquaBIM");
                                            td.TitleAutoPrefix = false;
                                            td.MainInstruction = "No Floating Licenses Remaining";
                                            td.MainContent = "All your floating licenses are in use.";
                                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Use the software anyway. A note will be made that you need more licenses.");
                                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Do not use the software.");
                                            td.CommonButtons = TaskDialogCommonButtons.Close;
                                            td.DefaultButton = TaskDialogResult.Close;
                                            TaskDialogResult tdResult = td.Show();
                                            // Choosing to use the software anyway retries
                                            // OpenSession and treats the user as licensed on a
                                            // floating seat even if the reopen fails.
                                            if (tdResult == TaskDialogResult.CommandLink1)
                                            {
                                                DMAnalytics.Track("License Limit Overridden");

                                                // try a forced reopen
                                                if (session.OpenSession(pp.LicenseID, pp.ActivationPassword, Environment.UserName + ", " + Environment.MachineName, pubservice))
                                                    ValidateNetworkSession();

                                                bFloating = true;
                                                bIsLicensed = true;
                                                bDoDialog = false;

                                                // Stamping now lets TryVerifyLicenseSilently accept
                                                // this forced seat for five minutes without polling.
                                                dtRecheckFloating = DateTime.UtcNow;
                                            }

                                            // Closing the dialog without a choice leaves
                                            // bIsLicensed false and bDoDialog unchanged, so a
                                            // caller that asked for dialogs gets the activation
                                            // window next.
                                            if (tdResult == TaskDialogResult.CommandLink2)
                                            {
                                                bIsLicensed = false;
                                                bDoDialog = false;
                                            }
                                        }
                                        else
                                        {
                                            // NOW it is a weird situation

                                            // do crazy reopen

                                            string sDiagLog = "\n\nOpened: ";
                                            string sDiagLogPolled = "\nPolled: ";
                                            string sDiagLogValidated = "\nValidated: ";

                                            if (bOpen)
                                                sDiagLog += "Success";
                                            else
                                                sDiagLog += "Failed";

                                            if (bPolled)
                                                sDiagLogPolled += "Success";
                                            else
                                                sDiagLogPolled += "Failed";

                                            if (bValidated)
                                                sDiagLogValidated += "Success";
                                            else
                                                sDiagLogValidated += "Failed";

                                            DMUtil.EmailDiagnosticTaskDialog("No Floating Licenses Remaining",
                                                "The server is reporting that all your floating licenses are in use, though it appears it might be confused about that.",
                                                DMUtil.sMenuHelp + ": Floating License Error", "The server reported that all floating licenses are in use.\n\nPollSession failed when reading in existing certificate file."
                                                + "\n\nIt is possible the PollSession error is causing the license count to be reported incorrectly."
                                                + pp.GetError(session.LastError) + sDiagLog + sDiagLogPolled + sDiagLogValidated);

                                            // try a forced reopen
                                            if (session.OpenSession(pp.LicenseID, pp.ActivationPassword, Environment.UserName + ", " + Environment.MachineName, pubservice))
                                                ValidateNetworkSession();

                                            bFloating = true;
                                            bIsLicensed = true;
                                            bDoDialog = false;

                                            dtRecheckFloating = DateTime.UtcNow;
                                        }
                                    }
                                    else if (session.LastError.ErrorNumber == 9101 && session.LastError.ToString().Contains("vendor.softwarekey.example"))
                                    {
                                        // a file in the user's temp directory is hanging; server got caught in hung-file recovery 
                                        string sError = pp.GetError(session.LastError);
                                        // The error object is captured before CloseNetworkSession
                                        // sets the session to null.
                                        var sessionError = session.LastError;

                                        CloseNetworkSession(false);
                                        bFloating = false;
                                        bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Error connecting to floating license server.",
                                            "Remote Connection Error" + sError, "floating_server_unreachable", sessionError);

                                        session = null;
                                        bDoDialog = false;
                                    }
                                    else
                                    {
                                        // misc error opening session; do not close session; something is terribly wrong

                                        string sDiagLog = "\n\nOpened: ";
                                        string sDiagLogPolled = "\nPolled: ";
                                        string sDiagLogValidated = "\nValidated: ";

                                        if (bOpen)
                                            sDiagLog += "Success";
                                        else
                                            sDiagLog += "Failed";

                                        if (bPolled)
                                            sDiagLogPolled += "Success";
                                        else
                                            sDiagLogPolled += "Failed";

                                        if (bValidated)
                                            sDiagLogValidated += "Success";
                                        else
                                            sDiagLogValidated += "Failed";

                                        string sError = "";
                                        string sContext = "";
                                        LicenseError sessionError = null;

                                        if (session != null)
                                        {
                                            if (session.LastError != null)
                                            {
                                                sessionError = session.LastError;
                                                sError = pp.GetError(session.LastError);

                                                // Extended error 5000 additionally reports the
                                                // encryption key ID to support.
                                                if (session.LastError.ExtendedErrorNumber == 5000 && pp != null)
                                                {
                                                    // context: software key "Server encountered an error establishing connection to license key generation service" (5000) reading in session certificate
                                                    sContext += "\n\nEncryption Key ID: " + pp.EncryptionKeyID;
                                                }
                                            }
                                        }

                                        CloseNetworkSession(false);
                                        bFloating = false;

                                        // When validation was the failing step its text is placed
                                        // first, ahead of the session error.
                                        if (!bValidated)
                                        {
                                            if (sError != "")
                                            {
                                                sError = "\n\nValidation Error:\n" + sValidateError + sError;
                                            }
                                            else
                                            {
                                                sError = "\n\nValidation Error:\n" + sValidateError;
                                            }
                                        }

                                        bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Error opening floating license session.",
                                            "Opening Floating License Session Error" + sError + sContext + sDiagLog
                                                + sDiagLogPolled + sDiagLogValidated, "floating_open_failed", sessionError);

                                        bDoDialog = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // license is a paid license for a single or node locked pc

                            SetFallbackLicense();
                            bFloating = false;
                            bIsLicensed = true;
                            bCheckLicense = true;
                        }
                    }
                    else
                    {
                        // When pp.Validate fails, a permanent CryptoLicensing license that does
                        // not cover this release takes precedence over every validation error code
                        // below.
                        if (bFallbackDayLicense)
                        {
                            return ExpiredPermanentLicenseMessage(bDoDialog, uidoc, dtReleaseDate, "CheckJustLicense 2");
                        }

                        // Same grace calculation as the floating 5019 branch, but based on the
                        // validation error, with the dialog marked Error 2.
                        if (pp.LastError.ErrorNumber == 9203)  // validation failed expired license
                        {
                            TimeSpan ts = DateTime.Today - pp.EffectiveEndDate;

                            if (ts.Days >= iExpirationLongGracePeriod)
                            {
                                NoteLapsedLicense(pp.EffectiveEndDate);
                                return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);
                            }

                            if (NoteGracePeriod(pp.EffectiveEndDate, ts))
                            {
                                // very frequent on odd nights; will catch up tomorrow

                                // grace period license use; normally just continue
                                TaskDialog td = new TaskDialog("AeroAquaBIM");
                                td.TitleAutoPrefix = false;
                                td.MainInstruction = "Temporary License State, " + GraceDaysRemaining.ToString() + " Days Remaining";
                                td.MainContent = "Our license server is reporting that your license expired on " + pp.EffectiveEndDate.ToShortDateString()
                                    + ".\n\nIt is possible you are seeing this message in error.\n\nContact us and we can help you resolve the problem."
                                    + "\n\nYou can continue to work while your license is in this temporary state."
                                    + "\n\nLicense ID: " + pp.LicenseID.ToString() + " (Error 2)"
                                    + "\n\nPhone number: 555-010-0199 x2";
                                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send email to ask for help");
                                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                                td.CommonButtons = TaskDialogCommonButtons.Close;
                                td.DefaultButton = TaskDialogResult.Close;
                                TaskDialogResult tdResult = td.Show();
                                if (tdResult == TaskDialogResult.CommandLink1)
                                {
                                    DMUtil.EmailTaskDialog("License has expired.", "", DMUtil.sMenuHelp + ": Expired License",
                                        "My " + DMUtil.sMenuHelp + " license is marked expired. Can you update the license if I have paid or provide me billing details so I can pay?\n\nLicense ID: "
                                        + pp.LicenseID.ToString() + "\n\nExpiration Error Code 2\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
                                }
                            }
                            // Continues licensed even in the silent part of the grace window;
                            // GraceDaysRemaining holds the remaining count for callers.
                            bLicensed = true;
                            return true;
                        }
                        else if (pp.LastError.ErrorNumber == 9400) // #define VALERR_SYSTEM_CONFIG
                        {
                            // Error 9400 offers four choices; CommandLink3 is the default.
                            TaskDialog td = new TaskDialog("AeroAquaBIM");
                            td.TitleAutoPrefix = false;
                            td.MainInstruction = "License Error";
                            td.MainContent = "Your system configuration has changed. You need to license this computer again.";
                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Enter license ID");
                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Fast license request");
                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Slow license request");
                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Ignore and continue working");
                            td.DefaultButton = TaskDialogResult.CommandLink3;
                            TaskDialogResult tdResult = td.Show();
                            // Entering a license ID opens the activation window and reruns the
                            // whole check, which the depth counter keeps track of.
                            if (tdResult == TaskDialogResult.CommandLink1)
                            {
                                Activate(uidoc.Application);
                                return CheckJustLicense(bDoDialog, uidoc, dtReleaseDate);
                            }
                            else if (tdResult == TaskDialogResult.CommandLink2) // fast license request; has user open button, if something bad happens gets email
                            {
                                // The fast request opens the request page in the browser; result 1
                                // of the follow-up dialog opens activation, and result 2 switches
                                // to the email path below.
                                DMUtil.Browse(licenseRequestURL);

                                int iResult = DMUtil.DoTaskDialog("Fast License Request", "A web page has been opened in your browser."
                                + "\n\nFollow the instructions on that page to request your license."
                                + "\n\nYour license information will be emailed to you.",
                                "Enter license ID", "License key request did not work", 1, true);

                                if (iResult == 1)  // enter ID
                                {
                                    Activate(uidoc.Application);
                                    return CheckJustLicense(bDoDialog, uidoc, dtReleaseDate);
                                }
                                else if (iResult == 2) // failed so check email button
                                {
                                    tdResult = TaskDialogResult.CommandLink3;
                                }
                            }

                            // The email path turns dialogs off and leaves bIsLicensed unchanged,
                            // so the check ends with whatever value it already had.
                            if (tdResult == TaskDialogResult.CommandLink3)//emailbutton
                            {
                                DMUtil.EmailTaskDialog("System Configuration has Changed", "", DMUtil.sMenuHelp + ": System Configuration has Changed",
                                    "My system configuration has changed. I need my license ID and password sent to me."
                                    + "\n\nLicense ID: " + pp.LicenseID.ToString() + pp.GetError());

                                bDoDialog = false;
                            }
                            else
                            {
                                bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Error validating license.",
                                    "Validation Error" + pp.GetError(), "system_changed", pp.LastError);
                                bDoDialog = false;
                            }
                        }
                        else if (pp.LastError.ErrorNumber == 9021 || pp.LastError.ErrorNumber == 9022) // #define VALERR_INVALID_APP_ID || VALERR_INVALID_VALPRODUCT_ID))
                        {
                            // A license for another product passes bWarnNow, so the safety dialog
                            // appears at once even with many safety days left.
                            bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Your license ID is for a different DorleRa product. It is not a AeroAquaBIM license.\n\nThis needs to be corrected on our end. Press \"Ask for help\" and we will fix it."
                                + pp.GetError(), "My license ID is not working for AeroAquaBIM. It appears to be set up for a different DorleRa product.\n\nValidation Error" + pp.GetError(), "wrong_product", pp.LastError, true);
                            bDoDialog = false;
                        }
                        else
                        {
                            bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Error validating license." + pp.GetError(),
                                "Validation Error" + pp.GetError(), "validation_failed", pp.LastError);

                            bDoDialog = false;
                        }
                    }
                }
            }
            else
            {
                // A load failure with an error goes to the safety license; a failure with no error
                // means no Protection PLUS file, so only the CryptoLicensing license is
                // considered.
                if (pp.LastError != null) // given a valid LicenseID for another product :)
                {
                    bCheckLicense = true;
                    bIsLicensed = UseFallbackLicense(dtReleaseDate, uidoc, "Error loading license."
                        + pp.GetError(), "Loading Error" + pp.GetError(), "load_failed", pp.LastError);
                }
                else
                {
                    bCheckLicense = false;

                    if (!cl.Load())
                    {
                        // No CryptoLicensing code at all means a new user: start a trial if one is
                        // available, otherwise ask for a license.
                        if (cl.LicenseCode == null)
                            return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);

                        bDoDialog = true;
                    }
                }
            }

            // The activation window decides the outcome: cancel returns false, and an accepted
            // window reruns the check without dialogs so the newly installed license is read.
            if (bDoDialog)
            {
                LicenseActivateView form = new LicenseActivateView(uidoc.Document);
                if (form.ShowDialog() != true)
                {
                    return false;
                }
                else
                {
                    return CheckJustLicense(false, uidoc, dtReleaseDate);
                }
            }
            else if (bCheckLicense)
            {
                // Result of the Protection PLUS path; since IsTrialLicense stays false here,
                // NoteMcpTrialState clears any stored trial expiry.
                bLicensed = bIsLicensed;
                if (bIsLicensed)
                    NoteMcpTrialState();
                return bIsLicensed;
            }
            else
            {
                // CryptoLicensing-only path: a valid code may be a trial, which NoteTrialLicense
                // detects from its usage-day limit.
                if (cl.Status == LicenseStatus.Valid)
                {
                    DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);

                    NoteTrialLicense();
                    NoteMcpTrialState();
                    bLicensed = true;
                    return true;
                }
                else if (cl.Status == LicenseStatus.UsageDaysExceeded)
                {
                    return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);
                }
                else if (cl.Status == LicenseStatus.Expired)
                {
                    // may be a fallback license

                    if (!bFallbackDayLicense)
                    {
                        TimeSpan ts = DateTime.Today - cl.DateExpires;

                        if (ts.Days >= iExpirationLongGracePeriod)
                        {
                            NoteLapsedLicense(cl.DateExpires);
                            return DemoLicenseMessage(bDoDialog, uidoc, dtReleaseDate);
                        }

                        if (NoteGracePeriod(cl.DateExpires, ts))
                        {
                            // fallback license use
                            TaskDialog td = new TaskDialog("AeroAquaBIM");
                            td.TitleAutoPrefix = false;
                            td.MainInstruction = "Temporary License State, " + GraceDaysRemaining.ToString() + " Days Remaining";

                            string sSoftwareKeyID = "";

                            // Adds the Protection PLUS ID only when one is loaded, and its end
                            // date only when that date's year is after 2000, which keeps default
                            // dates out of the dialog.
                            if (pp.LicenseID != 0)
                            {
                                sSoftwareKeyID = "\n\nPP License ID: " + pp.LicenseID.ToString();
                            }

                            if (pp.EffectiveEndDate.Year > 2000)
                            {
                                sSoftwareKeyID += " (" + pp.EffectiveEndDate.ToString("d") + ")";
                            }

                            string sSoftwareDate = "";

                            if (cl.DateExpires.Year > 2000)
                            {
                                sSoftwareDate = " (" + cl.DateExpires.ToString("d") + ")";
                            }

                            td.MainContent = "Our license server is reporting that your license expired on " + cl.DateExpires.ToShortDateString()
                                + ".\n\nIt is possible you are seeing this message in error.\n\nContact us and we can help you resolve the problem."
                                + "\n\nYou can continue to work while your license is in this temporary state."
                                + sSoftwareKeyID
                                + "\n\nCL License ID: " + cl.LicenseCode + sSoftwareDate
                                + "\n\nPhone number: 555-010-0199 x2";
                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send email to ask for help");
                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                            td.CommonButtons = TaskDialogCommonButtons.Close;
                            td.DefaultButton = TaskDialogResult.Close;
                            TaskDialogResult tdResult = td.Show();
                            if (tdResult == TaskDialogResult.CommandLink1)
                            {
                                DMUtil.EmailTaskDialog("License has expired.", "", DMUtil.sMenuHelp + ": Expired License",
                                    "My " + DMUtil.sMenuHelp + " license is marked expired. Can you update the license if I have paid or provide me billing details so I can pay?"
                                    + "\n\nPP License ID: " + pp.LicenseID.ToString()
                                    + "\nPP Expiration Date: " + pp.EffectiveEndDate.ToString("d")
                                    + "\n\nCL License ID: " + cl.LicenseCode
                                    + "\nCL Expiration Date: " + cl.DateExpires.ToString("d"));
                            }
                        }
                        bLicensed = true;
                        return true;
                    }
                    else // just a fallback license in case Internet was down; its time is up
                    {
                        return ExpiredPermanentLicenseMessage(bDoDialog, uidoc, dtReleaseDate, "CheckJustLicense 3");
                    }
                }
                else if (cl.Status != LicenseStatus.Valid) // error
                {
                    string msg = "Your license ID needs to be updated";
                    string extra = "License Error: " + cl.Status.ToString();
                    if (cl.Status == LicenseStatus.NotValid)
                    {
                        msg = "Your license ID is not valid.";
                        extra = "";
                    }
                    TaskDialog td = new TaskDialog("AeroAquaBIM");
                    td.TitleAutoPrefix = false;
                    td.MainInstruction = msg;
                    td.MainContent = extra;
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Enter new license ID");
                    td.DefaultButton = TaskDialogResult.CommandLink1;
                    td.CommonButtons = TaskDialogCommonButtons.Cancel;
                    TaskDialogResult tdResult = td.Show();
                    if (tdResult == TaskDialogResult.CommandLink1)
                    {
                        LicenseActivateView form = new LicenseActivateView(uidoc.Document);
                        form.ShowDialog();
                        return CheckJustLicense(bDoDialog, uidoc, dtReleaseDate);
                    }
                    bLicensed = false;
                    return false;
                }
                else
                    return false;
            }
        }

        // if no licenses: start a trial if one is available, otherwise ask for a license
        private static bool DemoLicenseMessage(bool bDoDialog, UIDocument uidoc, DateTime dtReleaseDate)
        {
            // Lapsed customers are never offered a trial, even if none was started on this
            // machine.
            if (IsTrialAvailable && !IsLapsedLicense)
                return StartTrialLicense(uidoc, dtReleaseDate);

            return LicenseRequiredDialog(uidoc, dtReleaseDate);
        }

        /// <summary>
        /// Guards against stacking windows: the recheck inside LicenseRequiredDialog can reach
        /// DemoLicenseMessage again, and that nested call returns false instead of opening a second
        /// window.
        /// </summary>
        private static bool bInLicenseRequiredDialog = false;

        private static bool LicenseRequiredDialog(UIDocument uidoc, DateTime dtReleaseDate)
        {
            // The cached verdict is cleared first, so an early return leaves the user unlicensed.
            bLicensed = false;

            if (bInLicenseRequiredDialog)
                return false;

            bInLicenseRequiredDialog = true;
            try
            {
                LicenseActivateView form = new LicenseActivateView(uidoc.Document);
                form.ShowDialog();
                return CheckJustLicense(false, uidoc, dtReleaseDate);
            }
            finally
            {
                bInLicenseRequiredDialog = false;
            }
        }

        private static bool StartTrialLicense(UIDocument uidoc, DateTime dtReleaseDate)
        {
            bLicensed = false;

            // A trial requires an email address; cancelling the prompt or leaving it blank starts
            // no trial.
            if (DMUtil.RegGetStr("email") == "")
            {
                if (DMUtil.GetEmailFromUserDialog(out string sEmail) && sEmail != "")
                {
                    DMUtil.RegPut("email", sEmail);
                    DMAnalytics.ReIdentify();
                }
                else
                {
                    // no trial
                    return false;
                }
            }

            // The previous code is kept so a failed trial start can put it back.
            string sOldCode = cl.LicenseCode;
            cl.LicenseCode = sTrialLicenseCode;
            cl.Save();
            cl.Load();
            // Usage days exceeded right after installing the trial code means this machine already
            // used a trial; the start date is stored so no trial is offered again.
            if (cl.Status == LicenseStatus.UsageDaysExceeded)
            {
                DMUtil.RegPut(sRegTrialStarted, DateTime.Today.ToString("yyyy-MM-dd"));
                return LicenseRequiredDialog(uidoc, dtReleaseDate);
            }
            else if (cl.Status != LicenseStatus.Valid)
            {
                LicenseStatus lstat = cl.Status;

                // With no earlier code the trial code is removed; otherwise the earlier code is
                // restored and saved.
                if (string.IsNullOrEmpty(sOldCode))
                    cl.Remove();
                else
                {
                    cl.LicenseCode = sOldCode;
                    cl.Save();
                }
                DMUtil.EmailTaskDialog("Trial Error", "The AeroAquaBIM trial could not be started."
                    + "\n\nError Code: " + lstat.ToString(), DMUtil.sMenuHelp + ": Trial Error",
                    "The AeroAquaBIM trial would not start."
                    + "\n\nCL Error Code: " + lstat.ToString());
                return false;
            }

            DMUtil.RegPut(sRegTrialStarted, DateTime.Today.ToString("yyyy-MM-dd"));
            DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
            // NoteTrialLicense must run before TrialNotice, because it sets dtTrialLicenseExpires,
            // which the notice prints.
            NoteTrialLicense();
            DMAnalytics.ReIdentify();
            DMAnalytics.TrackTrialLicenseActivated();
            DMUtil.MessageBox(TrialNotice(dtTrialLicenseExpires));
            // Rerunning the check goes down the CryptoLicensing-only path, which sets bLicensed
            // and records the trial state.
            return CheckJustLicense(false, uidoc, dtReleaseDate);
        }

        private static void LogDemo()
        {
            DMAnalytics.SetLicenseState(true, savePending: true);
            DMAnalytics.TrackTrialActivated();
        }

        private static bool ExpiredPermanentLicenseMessage(bool bDoDialog, UIDocument uidoc, DateTime dtReleaseDate, string sBodyText)
        {
            // Results 1 to 3 match the three buttons in order; any other result returns false.
            int iResult = DMUtil.DoTaskDialog("Expired Permanent License",
                "You are not licensed to use this version of AeroAquaBIM.\n\nReinstall an older version of AeroAquaBIM, or contact DorleRa Software to obtain a new license.\n\n1-555-010-0199 x2\nsupport@vendor.example",
                "Enter new license ID", "Visit the purchasing page on our website", "Ask for help", 3, true);
            // Entering a new license ID reruns the check with the caller's dialog setting and
            // returns its verdict.
            if (iResult == 1)  // enter ID
            {
                Activate(uidoc.Application);
                return CheckJustLicense(bDoDialog, uidoc, dtReleaseDate);
            }
            else if (iResult == 2) // visit purchasing page
            {
                DMUtil.Browse(purchaseURL);
                return false;
            }
            else if (iResult == 3) // ask for help
            {
                DMUtil.EmailTaskDialog("Expired Permanent License", "Contact us and we can help you get this error resolved.",
                    DMUtil.sMenuHelp + ": Expired Permanent License",
                    "Expired permanent license.\nLicense ID: "
                    + cl.LicenseCode
                    + "\nLicense Expiration Date: " + cl.DateExpires.ToShortDateString()
                    + "\nSoftware Release Date: " + dtReleaseDate.ToShortDateString()
                    + "\n" + Version.Name
                    + "\n" + Version.Build
                    + "\n" + sBodyText);
                return false;
            }

            return false;
        }

        // deactivate the crypto license, get rid of public license
        public static void Remove()
        {
            // Requires cl and pp to exist already; pp is set to null so the next CreateLicense
            // builds a new instance.
            cl.ResetEvaluationInfo();
            cl.Remove();

            // for paranoia
            cl.ResetEvaluationInfo();
            cl.Remove();

            pp.Clear();
            pp = null;

            bLicensed = false;

            // Blanking both trial values makes IsTrialAvailable true again and TrialExpiresOn
            // return MinValue.
            DMUtil.RegPut(sRegTrialStarted, "");
            DMUtil.RegPut(sRegMcpTrialExpires, "");
        }

        // If bDisplayError then only shows if licensed floating.
        public static void CloseNetworkSession(bool bDisplayError)
        {
            // With no session in memory, Load creates the license objects so the certificate path
            // is known, and an existing certificate is turned back into a session that can be
            // closed on the server.
            if (session == null)
            {
                Load();
                if (File.Exists(pp.sAppDataFloatingLicense))
                {
                    // Load up existing network session certificate
                    NetworkSessionCertificate certificate = new NetworkSessionCertificate(ProtectionPLUSLicense.key, pp.sAppDataFloatingLicense, true, true);
                    session = new NetworkSession(ProtectionPLUSLicense.key, true, true,
                        new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new NicIdentifierAlgorithm(), new ComputerNameIdentifierAlgorithm(), new HardDiskVolumeSerialIdentifierAlgorithm() }),
                        pp.sAppDataFloatingLicense, true);
                }
            }

            if (session != null)
            {
                XmlNetworkFloatingService pubservice = new XmlNetworkFloatingService();
                pubservice.Url = WebServiceHelper.m_XmlNetworkFloatingServiceUrl;

                // Close errors are shown only when the caller asks for them and the license is
                // floating; the local session is cleared and dropped either way.
                if (!session.CloseSession(pubservice))
                {
                    if (bDisplayError && bFloating)
                    {
                        DMUtil.MessageBox("Error closing session.\n\n" + session.LastError.ToString());
                    }
                }

                session.ClearSession();
                session = null;
            }
        }

        private static bool ValidateNetworkSession()
        {
            // For callers that need only the verdict; the error text is discarded.
            return ValidateNetworkSession(out string sErrorText);
        }

        /// <summary>
        /// Needs a non-null session, since the validation and the error text both read it.
        /// </summary>
        private static bool ValidateNetworkSession(out string sError)
        {
            sError = "";

            NetworkSessionValidation networkvalidation = new NetworkSessionValidation(session, null);
            if (networkvalidation.Validate())
            {
                NetworkSessionValidated = true;
                NetworkSessionFails = 0;
                return true;
            }
            else
            {
                // Example: after a success, failures one to four increment the counter to 1 to 4
                // and still return true; the fifth sees 4, resets both fields and reports failure.
                if (NetworkSessionValidated)
                {
                    if (NetworkSessionFails < 4)
                    {
                        NetworkSessionFails++;

                        // next time try again
                        return true;
                    }
                    else
                    {
                        // real problem

                        NetworkSessionFails = 0;
                        NetworkSessionValidated = false;
                    }
                }

                // first time or five strikes

                if (networkvalidation.LastError == null)
                {
                    sError = "Unknown error.";
                }
                else if (networkvalidation.LastError.ErrorNumber != 0)
                {
                    sError = "Error Code " + networkvalidation.LastError.ErrorNumber.ToString();
                    sError += "\n" + networkvalidation.LastError.ToString();
                    sError += "\nSession ID: " + session.Certificate.SessionID;

                    // Session-expired errors add the local clock and the certificate's allocation
                    // and poll times, so clock skew can be compared.
                    if (networkvalidation.LastError.ErrorNumber == 9301)
                    {
                        // #define VALERR_NET_FLOATING_SESSION_EXPIRED
                        sError += "\nCurrent System Date: " + DateTime.UtcNow.ToString();
                        sError += "\nAllocated Date: " + session.Certificate.AllocatedDate.ToString();
                        sError += "\nAllocated Until Date: " + session.Certificate.AllocatedUntilDate.ToString();
                        sError += "\nLast Poll Date: " + session.Certificate.LastPollDate.ToString();
                    }
                    else if(networkvalidation.LastError.ErrorNumber == 9203)
                    {
                        sError += "\nYour license expired on " + pp.EffectiveEndDate.ToShortDateString() + ".";
                    }

                    sError += "\n\nExtended Error Code " + networkvalidation.LastError.ExtendedErrorNumber.ToString();

                    // Follows the exception chain two levels deep, writing NULL where a level is
                    // missing so support can tell an absent cause from an empty message.
                    if (networkvalidation.LastError.ErrorException != null)
                    {
                        sError += "\n\nException: " + networkvalidation.LastError.ErrorException.Message.ToString();
                        if (networkvalidation.LastError.ErrorException.InnerException != null)
                        {
                            sError += "\n\nInner Exception: " + networkvalidation.LastError.ErrorException.InnerException.Message.ToString();
                            if (networkvalidation.LastError.ErrorException.InnerException.InnerException != null)
                            {
                                sError += "\n\nInner Inner Exception: " + networkvalidation.LastError.ErrorException.InnerException.InnerException.Message.ToString();
                            }
                            else
                            {
                                sError += "\n\nInner Inner Exception: NULL";
                            }
                        }
                        else
                        {
                            sError += "\n\nInner Exception: NULL";
                        }                        
                    }
                    else
                    {
                        sError += "\n\nException: NULL";
                    }
                }
            }
            return false;
        }

        // This is for updating particular documents
        public static bool CheckLicense(UIDocument uidoc, DateTime dtReleaseDate)
        {
            // Always runs without dialogs; the silent shortcut applies first.
            Document doc = uidoc.Document;

            return CheckJustLicense(false, uidoc, dtReleaseDate);
        }

        static void RecordSoftwareKeyIdentity()
        {
            // The license ID is written outside the try block, so it is recorded even if reading
            // the customer details throws.
            DMUtil.RegPut("LicenseIdPP", pp.LicenseID.ToString());

            // Additional PP identity facts, written to the registry.
            try
            {
                // Customer details are written only when a customer with a nonzero ID is attached;
                // any exception here is ignored.
                if (pp.Customer != null && pp.Customer.CustomerID != 0)
                {
                    DMUtil.RegPut("CustomerId", pp.Customer.CustomerID.ToString());
                    DMUtil.RegPut("CompanyName", pp.Customer.CompanyName ?? "");
                }
                DMUtil.RegPut("SeatType", pp.IsFloating() ? "floating" : "node");
            }
            catch
            {
            }
        }

        static void ClearSoftwareKeyIdentity()
        {
            // Writes zero for the license ID and blanks the customer details, so analytics can
            // tell that no Protection PLUS license is active.
            DMUtil.RegPut("LicenseIdPP", "0");
            DMUtil.RegPut("CustomerId", "");
            DMUtil.RegPut("CompanyName", "");
            DMUtil.RegPut("SeatType", "");
        }

        public static void SetFallbackLicense()
        {
            cl.Load();
            // A license with feature 1 is kept as is, so the permanent code is never replaced by
            // the safety code.
            if (cl.IsFeaturePresentEx(1)) // has a permanent license
                return;

            // Removes evaluation data and the license twice before installing the safety code, so
            // its day count starts over.
            cl.ResetEvaluationInfo();
            cl.Remove();

            // for paranoia
            cl.ResetEvaluationInfo();
            cl.Remove();

            // The safety code is saved with fresh evaluation info, and VerifyFallbackReset checks
            // that the day count really restarted.
            cl.LicenseCode = "<FALLBACK_LICENSE_CODE>";
            cl.ResetEvaluationInfo();
            cl.Save();

            VerifyFallbackReset();
        }

        private static void VerifyFallbackReset()
        {
            cl.Load();
            // Applies only to safety codes limited by unique usage days; fewer than 9 remaining
            // days gets one more reset and save.
            if (cl.HasMaxUniqueUsageDays && cl.RemainingUniqueUsageDays < 9)
            {
                cl.ResetEvaluationInfo();
                cl.Save();

                // inspect

                cl.Load();

                // If the count is still below 9 after reloading, analytics records it; the license
                // stays installed either way.
                if (cl.RemainingUniqueUsageDays < 9)
                {
                    DMAnalytics.TrackLicenseCheckFailed("safety_reset_failed", 0, 0, "", cl.RemainingUniqueUsageDays,
                        "Safety license day count did not reset after a good license check.");
                }
            }
        }

        private static void ReportLicenseCheckFailed(string sReason, LicenseError error, string sFallbackState,
            int iDaysRemaining, string sMessage)
        {
            // A null error is reported as codes 0 and 0, so callers without a LicenseError can
            // still report the reason.
            DMAnalytics.TrackLicenseCheckFailed(
                sReason,
                error?.ErrorNumber ?? 0,
                error?.ExtendedErrorNumber ?? 0,
                sFallbackState,
                iDaysRemaining,
                sMessage);
        }

        // this is the fallback in the event the licensing servers are down for a few days or for temporary internet outages
        // sDisplayError contains technical details and is shown to the user
        // sEmailError may contain technical details, if user follows link to the email site
        public static bool UseFallbackLicense(DateTime dtReleaseDate, UIDocument uidoc, string sDisplayError, string sEmailError,
            string sReason, LicenseError error, bool bWarnNow = false)
        {
            cl.Load();
            if (cl.Status == LicenseStatus.Expired && cl.IsFeaturePresentEx(1))
            {
                ReportLicenseCheckFailed(sReason, error, "permanent", -1, sDisplayError);

                // Same release-date rule as at the start of CheckJustLicense; an older permanent
                // code shows the expired-permanent dialog and the check fails.
                if (cl.DateExpires > dtReleaseDate)
                {
                    bLicensed = true;
                    return true;
                }
                else
                {
                    ExpiredPermanentLicenseMessage(true, uidoc, dtReleaseDate, "UseFallbackLicense");
                    return false;
                }
            }
            else if (cl.Status == LicenseStatus.Valid)
            {
                // backup license used
                bUsingSafety = true;
                sSafetyLicenseReason = sDisplayError;

                if (cl.HasMaxUniqueUsageDays)
                {
                    // With 8 or more unique days left the safety license works silently; at 7 the
                    // user is warned that it works for 7 more days, and still continues.
                    if (cl.RemainingUniqueUsageDays >= 8 && !bWarnNow)
                    {
                        // early in the safety period; continue without a dialog
                        ReportLicenseCheckFailed(sReason, error, "silent", cl.RemainingUniqueUsageDays, sDisplayError);
                        return true;
                    }
                    else
                    {
                        // warn the user that the safety license is in use

                        ReportLicenseCheckFailed(sReason, error, "warned", cl.RemainingUniqueUsageDays, sDisplayError);

                        TaskDialog td = new TaskDialog("AeroAquaBIM");
                        td.TitleAutoPrefix = false;
                        td.MainInstruction = "License Error";
                        td.MainContent = sDisplayError + "\n\nSafety license in use."
                            + "\n\nIt will work for " + cl.RemainingUniqueUsageDays.ToString()
                            + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + ".\n\nPress the \"Ask for help\" button before the number of days reaches 0.";
                        td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Ask for help");
                        td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                        td.CommonButtons = TaskDialogCommonButtons.Close;
                        td.DefaultButton = TaskDialogResult.Close;
                        TaskDialogResult tdResult = td.Show();
                        if (tdResult == TaskDialogResult.CommandLink1)
                        {
                            DMUtil.EmailTaskDialog("Safety license is in use.", "", DMUtil.sMenuHelp + ": License Error",
                                "Safety license in use.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError);
                        }
                    }
                }
                else if (cl.HasDateExpires)
                {
                    // Negative day counts are clamped to zero for analytics.
                    ReportLicenseCheckFailed(sReason, error, "warned", Math.Max(0, (cl.DateExpires.Date - DateTime.Today).Days), sDisplayError);

                    TaskDialog td = new TaskDialog("AeroAquaBIM");
                    td.TitleAutoPrefix = false;
                    td.MainInstruction = "License Error";
                    td.MainContent = sDisplayError + "\nSafety license in use."
                        + "\n\nIt expires on " + cl.DateExpires.ToShortDateString() + ".\n\nPress the \"Ask for help\" button before it expires.";
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Ask for help");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ignore and continue working");
                    td.CommonButtons = TaskDialogCommonButtons.Close;
                    td.DefaultButton = TaskDialogResult.Close;
                    TaskDialogResult tdResult = td.Show();
                    if (tdResult == TaskDialogResult.CommandLink1)
                    {
                        DMUtil.EmailTaskDialog("Safety license is in use.", "", DMUtil.sMenuHelp + ": License Error",
                            "Safety license in use.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n" + sEmailError);
                    }
                }
                else
                {
                    // A safety code with neither a day limit nor an expiry date is reported as not
                    // configured, and the check fails.
                    ReportLicenseCheckFailed(sReason, error, "not_configured", -1, sDisplayError);

                    TaskDialog td = new TaskDialog("AeroAquaBIM");
                    td.TitleAutoPrefix = false;
                    td.MainInstruction = "License Error";
                    td.MainContent = sDisplayError + "\nYour safety license is not properly configured."
                        + "\n\nPress the \"Ask for help\" button for assistance with this error.";
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Ask for help");
                    td.CommonButtons = TaskDialogCommonButtons.Close;
                    td.DefaultButton = TaskDialogResult.Close;
                    TaskDialogResult tdResult = td.Show();
                    if (tdResult == TaskDialogResult.CommandLink1)
                    {
                        DMUtil.EmailTaskDialog("Safety license error.", "", DMUtil.sMenuHelp + ": License Error",
                            "Safety license not configured properly.\n\n" + sEmailError);
                    }
                    return false;
                }

                return true;
            }
            else
            {
                // fallback license has run out

                ReportLicenseCheckFailed(sReason, error, "expired", 0, sDisplayError);

                // The safety license is neither permanent nor valid here, so the user is asked to
                // contact support and the check fails.
                DMUtil.EmailDiagnosticTaskDialog("Safety License Has Expired", "Your safety license has expired."
                    + "\n\nPress the \"Ask for help\" button for assistance with this error.\n\nWe are available M-F, 9am to 5pm Eastern time.\n\n1-555-010-0199 x2\nsupport@vendor.example",
                    DMUtil.sMenuHelp + ": Safety License Has Expired", "Expired safety license.\n\nLicense ID: " + pp.LicenseID.ToString() + "\n\n"
                    + sEmailError);
                return false;
            }
        }

        static void CreateLicense()
        {
            // Lazy and idempotent: each object is built only when missing, so repeated calls keep
            // the loaded state.
            if (cl == null)
            {
                cl = new CryptoLicense();
                cl.ValidationKey = "<CRYPTOLICENSING_VALIDATION_KEY>";
                cl.StorageMode = LicenseStorageMode.ToFile;
            }

            if (pp == null)
            {
                // Built with computer-name and user-name identifier algorithms; floating sessions
                // use a separate set of NIC, computer-name and disk-volume identifiers.
                pp = new ProtectionPLUSLicense(new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new ComputerNameIdentifierAlgorithm(), new UserNameIdentifierAlgorithm() }));
            }

        }

        // pp.Load, cl.Load
        public static void Load()
        {
            // Loads both licenses and ignores their results; callers read status and error from cl
            // and pp afterwards.
            CreateLicense();
            cl.Load();
            pp.Load();
        }

        public static void Activate(UIApplication uiapp)
        {
            // With no application, no owner handle is passed and the window opens unowned.
            Activate(uiapp, uiapp == null ? IntPtr.Zero : uiapp.MainWindowHandle);
        }

        public static void Activate(UIApplication uiapp, IntPtr hwndOwner)
        {
            CreateLicense();
            cl.Load();
            pp.Load();

            Document doc = null;
            if (uiapp != null && uiapp.ActiveUIDocument != null)
            {
                doc = uiapp.ActiveUIDocument.Document;
            }
            LicenseActivateView form = new LicenseActivateView(doc);
            // When an owner handle is given, the window is attached to it and centered over it.
            if (hwndOwner != IntPtr.Zero)
            {
                (new WindowInteropHelper(form)).Owner = hwndOwner;
                form.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
            form.ShowDialog();
        }

        /// <summary>
        /// Input starting with a digit is handled as a Protection PLUS ID, optionally followed by a
        /// colon and a CryptoLicensing code; any other input, or a failed combined activation, goes
        /// to the CryptoLicensing path at the end.
        /// </summary>
        public static void btnActivate_Click(ILicenseActivateDialog dialog)
        {
            // Call ProtectionPLUSLicense SDK classes to activate the license online.
            if (dialog.EmailText != "") // not required, but a good idea
            {
                DMUtil.RegPut("email", dialog.EmailText);
                DMAnalytics.ReIdentify();
            }

            if (dialog.LicenseCodeText == "")
            {
                DMUtil.MessageBox("Copy your license ID from the email we sent to you to this dialog box.");
                dialog.FocusAndSelectLicenseCode();
                return;
            }

            string sSerialNumber = dialog.LicenseCodeText;

            // Spaces and tabs are removed so pasted IDs still work; the password gets the same
            // cleanup below.
            sSerialNumber = sSerialNumber.Replace(" ", "");
            sSerialNumber = sSerialNumber.Replace("\t", "");

            if (sSerialNumber.Length > 0 && Char.IsDigit(sSerialNumber[0]))
            {
                // software key license ID
                if (dialog.PasswordText == "")
                {
                    // Without a password, the user can open the request page (result 1), and focus
                    // then moves to the password field.
                    int r = DMUtil.DoTaskDialog("Activation Password Needed", "This license ID requires an activation password.", "Request activation password", "Enter activation password", 2);
                    if (r == 1)
                    {
                        DMUtil.Browse(licenseRequestURL);
                    }
                    dialog.FocusAndSelectPassword();
                    return;
                }

                string sUserInfo = "";
                if (dialog.EmailText != "")
                {
                    sUserInfo += dialog.EmailText + ", ";
                }
                sUserInfo += Environment.UserName + ", " + Environment.MachineName;
                pp.InstallationName = sUserInfo;

                // "12345:ABCD" splits into Protection PLUS ID 12345 and CryptoLicensing code ABCD;
                // only the first part is activated here.
                string[] arSerialNumber = sSerialNumber.Split(':');
                string sActivationPassword = dialog.PasswordText;
                sActivationPassword = sActivationPassword.Replace(" ", "");
                sActivationPassword = sActivationPassword.Replace("\t", "");
                bool bResult = pp.ActivateOnline(DMUtil.atoi(arSerialNumber[0]), sActivationPassword);

                bool bLoaded = false;
                string sLoadError = "";
                if (bResult)
                {
                    // A fresh instance is loaded after activation, so the values shown to the user
                    // come from what it loads rather than from the object used to activate.
                    pp = new ProtectionPLUSLicense(new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new ComputerNameIdentifierAlgorithm(), new UserNameIdentifierAlgorithm() }));
                    bLoaded = pp.Load(out sLoadError);
                }

                if (bResult && bLoaded)
                {
                    RecordSoftwareKeyIdentity();
                    DMAnalytics.SetLicenseState(false);
                    DMAnalytics.ReIdentify();
                    DMAnalytics.TrackPaidLicenseActivated();
                    string companyLine = "\n\n" + pp.Customer.CompanyName;
                    companyLine += "\n" + pp.QuantityOrdered.ToString() + DMUtil.MakePlural(pp.QuantityOrdered, " License", " Licenses");

                    // Without a CryptoLicensing part, the safety license is installed so offline
                    // use is covered.
                    if (arSerialNumber.Length < 2)
                    {
                        //if the person activates their pp license, but does not have a cl, we need to make a fallback here as well
                        SetFallbackLicense();

                        if (pp.EffectiveEndDate != DateTime.MinValue)
                        {
                            companyLine += "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
                        }
                    }
                    else
                    {
                        // A saved CryptoLicensing part is treated as a permanent license, and the
                        // end date is shown as the end of support and upgrades.
                        cl.LicenseCode = arSerialNumber[1];
                        if (cl.Save())
                        {
                            if (pp.EffectiveEndDate != DateTime.MinValue)
                            {
                                companyLine += "\nPermanent license\nSupport and upgrades expire on " + pp.EffectiveEndDate.ToShortDateString();
                            }
                        }
                        else
                        {
                            SetFallbackLicense();

                            if (pp.EffectiveEndDate != DateTime.MinValue)
                            {
                                companyLine += "\nExpires on " + pp.EffectiveEndDate.ToShortDateString();
                            }
                        }
                    }

                    DMUtil.MessageBox("License installed." + companyLine);

                    dialog.CloseDialog();
                    // The cached verdict is cleared so the next check runs in full and opens the
                    // floating session if needed.
                    bLicensed = false; // because now we need to go through the options and do the FP multi-network stuff
                    return;
                }
                else
                {
                    string sDiagLog = "\n\nActivated: ";
                    string sDiagLogLoaded = "\nLoaded: ";

                    if (bResult)
                        sDiagLog += "Success";
                    else
                        sDiagLog += "Failed";

                    if (bLoaded)
                        sDiagLogLoaded += "Success";
                    else
                    {
                        sDiagLogLoaded += "Failed";
                        if (sLoadError != "")
                            sDiagLogLoaded += "\n" + sLoadError;
                    }

                    // A combined ID that failed activation retries with its CryptoLicensing part
                    // through the code after this block.
                    if (arSerialNumber.Length > 1)
                    {
                        // was attempting a cl
                        sSerialNumber = arSerialNumber[1];

                        // fall through to original CL code
                    }
                    else
                    {
                        if (pp.LastError == null) // some generic REST error (or security issue 9102/9101)
                        {
                            DMUtil.EmailTaskDialog("Activation Failed", "Error activating license.", DMUtil.sMenuHelp + ": Activation Failed",
                                "My license activation failed.\n\nLicense ID: " + sSerialNumber + "\nPassword: " + sActivationPassword + "\n\npp.LastError is null." + sDiagLog + sDiagLogLoaded,
                                "Try activating again");
                            return;
                        }
                        else if (pp.LastError.ExtendedErrorNumber == 5013) // activation limit reached
                        {
                            // too many activations

                            TaskDialog td = new TaskDialog("AeroAquaBIM");
                            td.TitleAutoPrefix = false;
                            td.MainInstruction = "You have reached the maximum number of activations for your license.";
                            td.MainContent = "Contact us and we will increase your activation limit.\n\nPhone number: 555-010-0199 x2";
                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send an email to support@vendor.example");
                            td.CommonButtons = TaskDialogCommonButtons.Close;
                            td.DefaultButton = TaskDialogResult.Close;
                            TaskDialogResult tdResult = td.Show();
                            if (tdResult == TaskDialogResult.CommandLink1)
                            {
                                DMUtil.EmailTaskDialog("Error activating license.", "", DMUtil.sMenuHelp + ": Activation Limit Reached",
                                    "I have reached the maximum number of activations on my license. Can you please increase my activation limit for me?"
                                    + "\n\nLicense ID: " + sSerialNumber);
                            }
                            bLicensed = false; // because now we need to go through the options and do the FP multi-network stuff
                            return;
                        }
                        else if (pp.LastError.ExtendedErrorNumber == 5019) // license has expired
                        {
                            TaskDialog td = new TaskDialog("AeroAquaBIM");
                            td.TitleAutoPrefix = false;
                            td.MainInstruction = "Your license has expired.";
                            td.MainContent = "Contact us to renew your subscription.\n\nPhone number: 555-010-0199 x2";
                            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Send an email to support@vendor.example");
                            td.CommonButtons = TaskDialogCommonButtons.Close;
                            td.DefaultButton = TaskDialogResult.Close;
                            TaskDialogResult tdResult = td.Show();
                            if (tdResult == TaskDialogResult.CommandLink1)
                            {
                                DMUtil.EmailTaskDialog("License has expired.", "", DMUtil.sMenuHelp + ": License Expired",
                                    "My license has expired. Can you please help me renew it?\n\nLicense ID: "
                                    + pp.LicenseID.ToString() + "\n\nExpiration Error Code 3\nExpiration Date: " + pp.EffectiveEndDate.ToString("d") + pp.GetError());
                            }
                            bLicensed = false; // because now we need to go through the options and do the FP multi-network stuff
                            return;
                        }
                        else
                        {
                            DMUtil.EmailTaskDialog("Activation Failed", "Error activating license." + pp.GetError(),
                                DMUtil.sMenuHelp + ": Activation Failed", "My license activation failed.\n\nLicense ID: " + sSerialNumber + "\nPassword: " + sActivationPassword + pp.GetError() + sDiagLog + sDiagLogLoaded,
                                "Try activating again");

                            // Extended error 5008 puts focus back on the license field so the user
                            // can correct it.
                            if (pp.LastError.ExtendedErrorNumber == 5008) // invalid activation
                            {
                                dialog.FocusAndSelectLicenseCode();
                            }
                            return;
                        }
                    }
                }
            }

            // Call CryptoLicensing SDK classes to activate the license online.
            string sOldLicenseCode = cl.LicenseCode;
            // The old code is kept so an invalid entry can be rolled back.
            cl.LicenseCode = sSerialNumber;
            if (!cl.Save())
            {
                DMUtil.EmailTaskDialog("Error Saving License", "Error saving license.\n\nError Code: " + cl.Status.ToString(), DMUtil.sMenuHelp + ": Error Saving CL License",
                    "There was an error saving my CL license file.\n\nCL Error Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sSerialNumber);
            }

            if (cl.Status == LicenseStatus.Valid)
            {
                DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);

                // A valid CryptoLicensing code replaces any Protection PLUS license and clears its
                // registry identity.
                pp.Clear();
                ClearSoftwareKeyIdentity();

                NoteTrialLicense();
                if (!IsTrialLicense)
                    DMAnalytics.SetLicenseState(false);
                DMAnalytics.ReIdentify();
                if (IsTrialLicense)
                    DMAnalytics.TrackTrialLicenseActivated();
                else
                    DMAnalytics.TrackPaidLicenseActivated();

                string sShowExpDate = "";
                if (cl.HasDateExpires)
                {
                    sShowExpDate = "\n\nLicense expires on " + cl.DateExpires.ToShortDateString() + ".";
                }
                else if (cl.HasMaxUniqueUsageDays)
                {
                    if (cl.RemainingUniqueUsageDays == 0)
                    {
                        sShowExpDate = "\n\nLicense has expired.";
                    }
                    else
                    {
                        sShowExpDate = "\n\nLicense expires after " + cl.RemainingUniqueUsageDays.ToString() + " more "
                            + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days")
                            + " of use.";
                    }
                }
                else if (cl.HasMaxUsageDays)
                {
                    if (cl.RemainingUsageDays == 0)
                    {
                        sShowExpDate = "\n\nLicense has expired.";
                    }
                    else
                    {
                        // Remaining usage days are added to the current UTC time to give a
                        // displayed expiry date.
                        sShowExpDate = "\n\nLicense expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
                    }
                }
                DMUtil.MessageBox("License installed." + sShowExpDate);
                dialog.CloseDialog();
                bLicensed = false; // because now we need to go through the options and do the FP multi-network stuff
            }
            else if (cl.Status == LicenseStatus.Expired && cl.IsFeaturePresentEx(1)) //permanent license
            {
                pp.Clear();
                DMUtil.RegPut("LicenseIdCrypto", cl.LicenseCode);
                ClearSoftwareKeyIdentity();
                // Usually a paid license that expired will come in as a valid license
                // but there are other paths to this so leaving this here for safety
                DMAnalytics.SetLicenseState(false);
                DMAnalytics.ReIdentify();
                DMAnalytics.TrackPaidLicenseActivated();

                DMUtil.MessageBox("Permanent license installed.\n\nSupport and upgrades expired on " + cl.DateExpires.ToShortDateString() + ".");
                dialog.CloseDialog();
                bLicensed = false; // because now we need to go through the options and do the FP multi-network stuff
            }
            else
            {
                if (cl.Status == LicenseStatus.NotValid)
                {
                    DMUtil.EmailTaskDialog("Invalid License ID", "The license ID that was entered is not valid.", DMUtil.sMenuHelp + ": Invalid License ID",
                        "My license ID is invalid.\n\nLicense ID: " + sSerialNumber);
                    dialog.FocusAndSelectLicenseCode();
                }
                else
                {
                    DMUtil.EmailTaskDialog("License Error", "There was an error with the license ID that was entered.\n\nError Code: " + cl.Status.ToString(),
                        DMUtil.sMenuHelp + ": License Error", "My license ID is invalid.\n\nError Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sSerialNumber);
                }

                // restore the old license
                cl.LicenseCode = sOldLicenseCode;
                cl.Save();
            }

            // Reloads whatever code is now saved; a failed load is reported with the status and
            // the entered ID.
            if (!cl.Load())
            {
                DMUtil.EmailTaskDialog("License Loading Error", "There was an error loading the license.\n\nError Code: " + cl.Status.ToString(),
                    DMUtil.sMenuHelp + ": License Loading Error", "There was an error loading my license.\n\nError Code: " + cl.Status.ToString() + "\n\nLicense ID: " + sSerialNumber);
            }
        }

        public static void CreateExpiredLicense()
        {
            // just get rid of license codes, be aware that in general the SetFallbackLicense will be called immediately 
            pp.Clear();
            pp = new ProtectionPLUSLicense(new List<SystemIdentifierAlgorithm>(new SystemIdentifierAlgorithm[] { new ComputerNameIdentifierAlgorithm(), new UserNameIdentifierAlgorithm() }));

            cl.Deactivate();
            cl.Save();
        }

        public static string GetExpirationText()
        {
            // A loaded Protection PLUS license takes precedence; with no end date set it falls
            // through to the not-installed text.
            if (pp.Load())
            {
                if (pp.EffectiveEndDate != DateTime.MinValue)
                {
                    return "License expires on " + pp.EffectiveEndDate.ToShortDateString() + ".";
                }
            }
            else
            {
                // Uses the CryptoLicensing state as last loaded, in order of precedence: expiry
                // date, then unique usage days, then usage days.
                if (cl.HasDateExpires)
                {
                    return "License expires on " + cl.DateExpires.ToShortDateString() + ".";
                }
                if (cl.HasMaxUniqueUsageDays)
                {
                    if (cl.RemainingUniqueUsageDays == 0)
                    {
                        return "License has expired.";
                    }
                    return "License expires after " + cl.RemainingUniqueUsageDays.ToString()
                        + " more " + DMUtil.MakePlural(cl.RemainingUniqueUsageDays, "day", "days") + " of use.";
                }
                if (cl.HasMaxUsageDays)
                {
                    if (cl.RemainingUsageDays == 0)
                    {
                        return "License has expired.";
                    }
                    return "License expires on " + DateTime.UtcNow.AddDays(cl.RemainingUsageDays).ToShortDateString() + ".";
                }
            }
            return "License is not currently installed.";
        }
    }
}
