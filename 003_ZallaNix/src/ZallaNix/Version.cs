using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace ZallaNix
{
    public class Version
    {
        /// <summary>
        /// Compared with the first line of the remote file; the same number appears in Build.
        /// </summary>
        static int     iCurrentVersion = 33716;
        /// <summary>
        /// Static for the session: automatic checks run once, while a check that shows errors
        /// always runs.
        /// </summary>
        static bool    bChecked        = false;

        static string  DownloadVersionFile()
        {
            return DMUtil.DownloadFile( "https://files.vendor.example/aeroaquabim-beta.txt", "" );
        }

        public static string Name
        {
            get { return "Version: 1.1 Beta 1"; }
        }
        public static string Build
        {
            get { return "Build: 33716"; }
        }
        public static  string NameOnly
        {
            // Skips the nine characters of "Version: ", giving "1.1 Beta 1".
            get { return Name.Substring( 9 ); }
        }
        public static void Check( bool bDisplayError, Application app )
        {
            // Only check once
            if ( bChecked && !bDisplayError )
                return;
            bChecked = true;

            // A local path to the downloaded file, or empty when nothing could be fetched.
            string sRemoteFile = DownloadVersionFile();

            // No remote file available?
            if (sRemoteFile == "")
            {
                // Report an error only if detailed info is needed
                if (bDisplayError)
                {
                    DMUtil.MessageBoxWarning( "Could not check for updates. The update server could not be reached.\n\n"
                        + "Check your internet connection and try again." );
                }
            }
            else
            {
                // The remote file is the version of the installer that the Web site has stored
                StreamReader reader = File.OpenText( sRemoteFile );
                // The file holds the build number, then a date, then the version string, one per
                // line.
                string sRemoteBuild = reader.ReadLine();  // get the build num

                // Is the remote file later than us?
                // This was referencing years on 2-digit level. The build numbers switched up to 5 digit s when Revit year hit 2020, and would be 4-digit before then
                // Acceptable future behavior to display this message at the end of next year whenever you're on the last build.
                if ( DMUtil.atoi(sRemoteBuild) > iCurrentVersion)
                {
                    // The next check day is stored as UTC ticks; the prompt appears only once
                    // today is past it and the build isn't the ignored one, or always when errors
                    // are shown.
                    long ticksForCheck = DMUtil.RegGetLong( "iNextUpdateCheckDate" );
                    string sBuildToIgnore = DMUtil.RegGetStr( "sBuildToIgnore" );

                    if ( ( ticksForCheck < DateTime.Today.ToUniversalTime().Ticks  &&
                        sBuildToIgnore != sRemoteBuild ) || bDisplayError )
                    {
                        // Do not display the next two:
                        string sDate = reader.ReadLine();  // get the date
                        // Read only here, since the prompt is the only place that uses them.
                        string sVer  = reader.ReadLine();  // get the version string


                        TaskDialog taskDialog = new TaskDialog( "AeroAquaBIM" );
                        taskDialog.TitleAutoPrefix = false;
                        taskDialog.MainInstruction = "A newer version of AeroAquaBIM is available.";
                        taskDialog.MainContent =
                              "Current Version: " + Name + " (Build " + Build + ")\n\n" + "New Version: " + sVer + " (Build " + sRemoteBuild + ")";

                        taskDialog.AddCommandLink( TaskDialogCommandLinkId.CommandLink1, "Visit the update page on our website" );
                        taskDialog.AddCommandLink( TaskDialogCommandLinkId.CommandLink2, "Remind me tomorrow" );
                        taskDialog.AddCommandLink( TaskDialogCommandLinkId.CommandLink3, "Remind me in a week" );
                        taskDialog.AddCommandLink( TaskDialogCommandLinkId.CommandLink4, "Don't remind me again" );
                        taskDialog.CommonButtons = TaskDialogCommonButtons.Close;
                        taskDialog.DefaultButton = TaskDialogResult.Close;
                        TaskDialogResult tResult = taskDialog.Show();
                        if ( TaskDialogResult.CommandLink1 == tResult )
                        {
                            DMUtil.Browse( "https://www.vendor.example/help/aeroaquabim/installation/update-beta/" );
                        }
                        else if ( TaskDialogResult.CommandLink2 == tResult )
                        {
                            // Remind again tomorrow
                            DMUtil.RegPut( "iNextUpdateCheckDate", DateTime.Today.AddDays( 1 ).ToUniversalTime().Ticks );
                        }
                        else if ( TaskDialogResult.CommandLink3 == tResult )
                        {
                            DMUtil.RegPut( "iNextUpdateCheckDate", DateTime.Today.AddDays( 7 ).ToUniversalTime().Ticks );
                        }
                        else if ( TaskDialogResult.CommandLink4 == tResult )
                        {
                            // Only this build is ignored; a later build prompts again once the
                            // stored day has passed.
                            DMUtil.RegPut( "iNextUpdateCheckDate", DateTime.Today.AddDays( 1 ).ToUniversalTime().Ticks );
                            DMUtil.RegPut( "sBuildToIgnore", sRemoteBuild );
                        }
                    }
                }
                else
                {
                    // Local build was equal to or later than remote build
                    if ( bDisplayError )
                    {
                        DMUtil.MessageBox(    "You are running the latest version of AeroAquaBIM.\n\n"
                                            + Name + "\n" + Build + "\nRevit Version: " + app.VersionNumber.ToString()
                                            + "\n\nWebsite Build: " + sRemoteBuild );
                    }
                }
                reader.Close();
            }
        }
    }
}
