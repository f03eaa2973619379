using System.Collections.Generic;

namespace ZallaNix
{
	/// <summary>
	/// Licence events: the state the user runs in and each activation or failed check. Local trace only.
	/// </summary>
	public static partial class DMAnalytics
	{
		static bool bTrialState;

		/// <summary>Notes whether the user runs on a trial; savePending: the events not yet flushed carry it too.</summary>
		public static void SetLicenseState( bool bTrial, bool savePending = false )
		{
			bTrialState = bTrial;
			Track( "license_state", new Dictionary<string, object> { [ "trial" ] = bTrial, [ "savePending" ] = savePending } );
		}

		/// <summary>The user's identity changed (an e-mail address or a licence was entered).</summary>
		public static void ReIdentify()
		{
			Track( "identify", new Dictionary<string, object> { [ "trial" ] = bTrialState } );
		}

		public static void Track( string sEvent )
		{
			Track( sEvent, null );
		}

		public static void TrackLicenseCheckFailed( string sReason, int iErrorNumber, int iExtendedErrorNumber, string sFallbackState,
			int iDaysRemaining, string sMessage )
		{
			Track( "license_check_failed", new Dictionary<string, object>
			{
				[ "reason" ] = sReason,
				[ "error" ] = iErrorNumber,
				[ "extendedError" ] = iExtendedErrorNumber,
				[ "fallback" ] = sFallbackState,
				[ "daysRemaining" ] = iDaysRemaining,
				[ "message" ] = ( sMessage ?? "" ).Replace( "\n", " " ),
			} );
		}

		public static void TrackTrialActivated()
		{
			Track( "trial_activated", null );
		}

		public static void TrackTrialLicenseActivated()
		{
			Track( "trial_license_activated", null );
		}

		public static void TrackPaidLicenseActivated()
		{
			Track( "paid_license_activated", null );
		}
	}
}
