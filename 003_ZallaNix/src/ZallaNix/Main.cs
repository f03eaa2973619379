using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Threading;
using ZallaNix.PipeSizing;

namespace ZallaNix
{
	/// <summary>
	/// The AeroAquaBIM ribbon tab.
	/// </summary>

	/// <remarks>
	/// This
	/// class adds and updates the menu and ribbon bar.
	/// </remarks>
	[Transaction(TransactionMode.Manual)]
    public class Main : Autodesk.Revit.UI.IExternalApplication
    {
		// Make this static so HelpAbout can see it:
		public static DateTime releaseDate = new DateTime(2026,11,30);

		private static Mutex installerMutex = null;

        public static bool bStartupComplete = false;

		static string          sTabName = "AeroAquaBIM";
        public static string   sDocBase = "https://www.vendor.example/help/aeroaquabim/command-reference";
        static string          sUrlBase = sDocBase + "/";

		public Autodesk.Revit.UI.Result OnStartup(Autodesk.Revit.UI.UIControlledApplication application)
		{
			try
			{
                installerMutex = new Mutex(true, @"AeroAquaBIM");
                DMAnalytics.Init( application.ControlledApplication );
                ComObjectCleanup.Install();

				// create the buttons and menus
				CreateRibbon(application);

				// Subscribe to ThemeChanged for UI that IsVisible can't handle
				application.ThemeChanged += application_ThemeChanged;

				// Subscribe to ViewActivated — fires after Revit settles into a new doc,
				// which is far more reliable than DocumentChanged/DocumentOpened for UI work.
				application.ViewActivated += application_ViewActivated;

				// Track every connector directly loaded by a pipe sizing run
				// across the project.
				ConnectorLoadsTracker.Register( application );

				// Redraw sizing tables placed in views when the calculation changes.
				SizingTableDrawingsWatcher.Register( application );

                bStartupComplete = true;

                // Set up external event handler
                Utilities.DMExternalEventHandlerSingleton.Instance();

				// Start the AI Agent MCP server. Optional — failure here must not
                // prevent the rest of AeroAquaBIM from working.
				try
				{
					ZallaNix.MCP.McpServerHost.Start();
				}
				catch( Exception ex )
				{
					DMCommand.HandleException( "MCP server startup",
						application.ControlledApplication, ex );
				}

				return Autodesk.Revit.UI.Result.Succeeded;
			}
			catch( Exception ex )
			{
				DMCommand.HandleException("Startup", application.ControlledApplication, ex );
				return Autodesk.Revit.UI.Result.Failed;
			}
		}

		/// <summary>
		/// Raised when user changes UI theme between Light and Dark. Iterate thru tabs and panels and
		/// make visible or hidden as needed
		/// </summary>
		/// <param name="sender">UIApplication</param>
		/// <param name="e">ThemeChangedEventArgs</param>
		private void application_ThemeChanged( object sender, ThemeChangedEventArgs e )
		{
			UpdateRibbonVisibility( sender );
		}

		/// <summary>
		/// Raised every time Revit activates a view — i.e., after a document opens, a tab
		/// is switched, etc. This fires later in Revit's sequence than DocumentChanged or
		/// DocumentOpened, so doc-type decisions made here are reliable.
		/// </summary>
		private void application_ViewActivated( object sender, ViewActivatedEventArgs e )
		{
			if( e.Status != RevitAPIEventStatus.Succeeded )
				return;   // only update once the view was activated successfully

			UpdateRibbonVisibility( sender );
		}

		/// <summary>
		/// Shows the ribbon tab's panels that match the active Revit theme and show/hide
		/// family-specific commands based on the active document. Called from
		/// ViewActivated (for doc-aware visibility) and ThemeChanged (for theme updates).
		/// </summary>
		private void UpdateRibbonVisibility( object sender )
		{
			UIApplication uiapp = sender as UIApplication;
			if( uiapp == null )
				return;

			bool isFamily = uiapp.ActiveUIDocument != null && uiapp.ActiveUIDocument.Document.IsFamilyDocument;

			string panelSpecificToTheme = "-light";
			if( UIThemeManager.CurrentTheme == UITheme.Dark )
			{
				panelSpecificToTheme = "-dark";
			}
			DMRibbon.ApplyVisibility( sTabName, panelSpecificToTheme, isFamily );
		}

		/// <summary>
		/// Creates an instance of PushButtonData.
		/// </summary>
		/// <param name="sInternalName">The name used for identifying the
		/// button among all the buttons in AeroAquaBIM.</param>
		/// <param name="sLabel">The label for the button.</param>
		/// <param name="sCommand">The name of the Command that should be
		/// executed</param>
		/// <returns> The new PushButtonData</returns>
		PushButtonData CreatePushButton( string sInternalName,
                                         string sLabel,
                                         string sCommand,
                                         string sTooltip,
                                         string sHelpUrl,
                                         bool   bAvailable )
        {
            PushButtonData button
                =   new PushButtonData( sInternalName,
                                                        sLabel,
                                                        Assembly.GetExecutingAssembly().Location,
                                                        "ZallaNix." + sCommand );
            button.ToolTip = sTooltip;
            button.SetContextualHelp( new ContextualHelp( ContextualHelpType.Url, sHelpUrl ) );

            if ( bAvailable )
            {
                // All view types are to have these buttons
                button.AvailabilityClassName = "ZallaNix.AlwaysAvailable";
            }
            return button;
        }

        /// <summary>
        /// Adds images to the ribbon panels
        /// </summary>
        /// <param name="button">The RibbonButton whose properties need to be updated with an image</param>
        /// <param name="sLargeImage">Image to be shown in the ribbon bar. The image is expected to be 32 x 32 pixels</param>
        /// <param name="sSmallImage">Image to be shown in the expanded ribbon bar. Image is expected to be 16 x 16 pixels</param>
        void AddImages( RibbonButton button, string sLargeImage, string sSmallImage )
        {
            try
            {
                if ( sLargeImage != "" )
                {
                    button.LargeImage = new BitmapImage( new Uri( DMUtil.InstallFilePath( "Images\\" + sLargeImage ) ) );
                }

            }
            catch( FileNotFoundException ex1 )
            {
                DMCommand.LogHandledException( "AddImages FileNotFound", ex1 );
            }
            catch( DirectoryNotFoundException ex2 )
            {
                DMCommand.LogHandledException( "AddImages DirectoryNotFound", ex2 );
            }

            try
            {
                if ( sSmallImage != "" )
                {
                    button.Image = new BitmapImage( new Uri( DMUtil.InstallFilePath( "Images\\" + sSmallImage ) ) );
                }

            }
            catch( FileNotFoundException ex1 )
            {
                DMCommand.LogHandledException( "AddImages FileNotFound", ex1 );
            }
            catch( DirectoryNotFoundException ex2 )
            {
                DMCommand.LogHandledException( "AddImages DirectoryNotFound", ex2 );
            }
        }

        /// <summary>
        /// Create a pulldown tab with images
        /// </summary>
        /// <param name="panel">The ribbon panel that contains the pulldown button</param>
        /// <param name="sInternalNamePulldown">The name used for identifying the
		/// button among all the buttons in AeroAquaBIM.</param>
        /// <param name="sLabelPulldown">Label for the pulldown</param>
        /// <param name="sTooltipPulldown">Tool tip shown when mouse is hovering</param>
        /// <param name="sHelpUrlPulldown">Contextual help URL for the pulldown</param>
        /// <param name="sLargeImage">Image to be shown in the ribbon bar. The image is expected to be 32 x 32 pixels</param>
        /// <param name="sSmallImage">Image to be shown in the expanded ribbon bar. Image is expected to be 16 x 16 pixels</param>
        /// <returns>PulldownButton</returns>
        PulldownButton CreatePulldown( RibbonPanel panel,
                                       string      sInternalNamePulldown,
                                       string      sLabelPulldown,
                                       string      sTooltipPulldown,
                                       string      sHelpUrlPulldown,
                                       string      sLargeImage,
                                       string      sSmallImage )
        {
            PulldownButtonData dataPulldown = new PulldownButtonData( sInternalNamePulldown, sLabelPulldown );
            dataPulldown.ToolTip = sTooltipPulldown;
            dataPulldown.SetContextualHelp( new ContextualHelp( ContextualHelpType.Url, sHelpUrlPulldown ) );

            PulldownButton pulldown = panel.AddItem( dataPulldown ) as PulldownButton;
            AddImages( pulldown, sLargeImage, sSmallImage );

            return pulldown;
        }

        /// <summary>
        /// Creates PushButtons with images for the Menu and the Image panels
        /// </summary>
        /// <param name="panel">Image panel</param>
        /// <param name="pulldown">Menu pulldown panel, null results in no pulldown menu being added</param>
        /// <param name="sName">Internal name of the PushButton, also shown in the Menu pulldown panel</param>
        /// <param name="sRibbonLabel">Name shown in the Image ribbon panel</param>
        /// <param name="sCommand">The name of the Command that should be
		/// executed</param>
        /// <param name="sTooltip">Tool tip shown when mouse is hovering</param>
        /// <param name="sHelpUrl">Contextual help URL for the button</param>
        /// <param name="sLargeImage">Image shown in the Image ribbon panel.  The image is expected to be 32 x 32 pixels</param>
        /// <param name="sSmallImage">Image shown in the expanded ribbon bar. Image is expected to be 16 x 16 pixels</param>
        /// <returns>PushButton</returns>
        PushButton CreateButtons( RibbonPanel     panel,
                                  PulldownButton  pulldown,
                                  string          sName,
                                  string          sRibbonLabel,
                                  string          sCommand,
                                  string          sTooltip,
                                  string          sHelpUrl,
                                  string          sLargeImage,
                                  string          sSmallImage
                                )
        {
            PushButtonData dataImage   = CreatePushButton( sName, sRibbonLabel, sCommand, sTooltip, sHelpUrl, false );
            PushButton     buttonImage = panel.AddItem( dataImage ) as PushButton;
            AddImages( buttonImage, sLargeImage, sSmallImage );

            if ( pulldown != null )
            {
                PushButton buttonPull = pulldown.AddPushButton( CreatePushButton( sName, sName, sCommand, sTooltip, sHelpUrl, false ) );
                AddImages( buttonPull, sLargeImage, sSmallImage );
            }

            return buttonImage;
        }

        /// <summary>
        /// Create PushButtons for the Menu pulldown buttons
        /// </summary>
        /// <param name="pulldown">Panel that contains the Menu pulldown buttons</param>
        /// <param name="general">General pulldown</param>
        /// <param name="sName">Name shown in the Menu pulldown panel</param>
        /// <param name="sCommand">The name of the Command that should be
		/// executed</param>
        /// <param name="sTooltip">Tool tip shown when mouse is hovering</param>
        /// <param name="sHelpUrl">URL to the AeroAquaBIM help directory</param>
        void CreatePulldownButtons( PulldownButton pulldown,
                                    PulldownButton general,
                                    string         sName,
                                    string         sCommand,
                                    string         sTooltip,
                                    string         sHelpUrl
                                  )
        {
            pulldown.AddPushButton( CreatePushButton( sName, sName, sCommand, sTooltip, sHelpUrl, false ) );

            if ( general != null )
            {
                general.AddPushButton( CreatePushButton( sName, sName, sCommand, sTooltip, sHelpUrl, false ) );
            }
        }

        /// <summary>
        /// Creates a new tab in the Revit ribbon bar
        /// </summary>
        void CreateRibbon(UIControlledApplication application)
		{
			// Create a custom tab
			DMRibbon.CreateTab( application, sTabName );

            // We need to make two instances of each panel, a dark panel and a light panel for two possible UI themes
            List<bool> inDarkPanel = new List<bool>();
            inDarkPanel.Add( false );
            inDarkPanel.Add( true );

            foreach ( bool isDark in inDarkPanel )
            {
                string panelSpecificToTheme = "-light";
                if ( isDark )
                {
                    panelSpecificToTheme = "-dark";
				}

				// create a RibbonPanel
                RibbonPanel panelPulldown   = DMRibbon.CreatePanel( application, sTabName, "Pulldown"        + panelSpecificToTheme );
                RibbonPanel panelProject    = DMRibbon.CreatePanel( application, sTabName, "Project"         + panelSpecificToTheme );
                RibbonPanel panelPipeSizing = DMRibbon.CreatePanel( application, sTabName, "Pipe Sizing"      + panelSpecificToTheme );
                RibbonPanel panelFamily     = DMRibbon.CreatePanel( application, sTabName, "Family"           + panelSpecificToTheme );
                RibbonPanel panelAI         = DMRibbon.CreatePanel( application, sTabName, "AI"               + panelSpecificToTheme );
                RibbonPanel panelCust       = DMRibbon.CreatePanel( application, sTabName, "Customization"    + panelSpecificToTheme );
                RibbonPanel panelHelp       = DMRibbon.CreatePanel( application, sTabName, "Help"              + panelSpecificToTheme );

                panelPulldown.Title         = "Pulldown";
                panelProject.Title          = "Project";
                panelPipeSizing.Title       = "Pipe Sizing";
                panelFamily.Title           = "Family";
                panelAI.Title               = "AI";
                panelCust.Title             = "Customization";
                panelHelp.Title             = "Help";

                if ( panelSpecificToTheme == "-light")
                {
                    panelSpecificToTheme = "";
                }

                // create ribbon buttons and pulldown buttons (position order is for Revit ribbon tooltip control)
                CreatePipeSizingButtons( panelPulldown, panelProject, panelPipeSizing, panelSpecificToTheme );
                CreateFamilyButtons( panelFamily, panelSpecificToTheme );
                CreateAIButton( panelAI, panelSpecificToTheme );
                CreateCustomizationPulldown( panelCust, panelSpecificToTheme );
                CreateHelpPulldown( panelHelp, panelSpecificToTheme );
            }
        }

        /// <summary>
        /// Creates the buttons of the Family panel
        /// </summary>
        /// <param name="panelFamily">Family panel</param>
        /// <param name="suffix">Suffix for the panel, allows different images for different themes</param>
        void CreateFamilyButtons( RibbonPanel panelFamily,
                                  string      suffix )
        {
            // Create 1 Family Edit button
            PushButton buttonFamilyEdit = DMRibbon.MarkFamily( panelFamily.AddItem( CreatePushButton( cmd_Family_1_FamilyEdit.name,
                                                                                                      cmd_Family_1_FamilyEdit.name,
                                                                                                      "cmd_Family_1_FamilyEdit",
                                                                                                      "Edits the fixture units and flow on the family's pipe connectors, per type.",
                                                                                                      sUrlBase + "design/family/family-edit",
                                                                                                      false
                                                                                                    ) ) as PushButton );
            if ( buttonFamilyEdit != null )
            {
                try
                {
                    buttonFamilyEdit.LargeImage = new BitmapImage( new Uri( DMUtil.InstallFilePath( "Images\\dmert-aero-f-32" + suffix + ".png" ) ) );
                    buttonFamilyEdit.Image      = new BitmapImage( new Uri( DMUtil.InstallFilePath( "Images\\dmert-aero-f-16" + suffix + ".png" ) ) );
                }
                catch ( Exception ex )
                when ( ex is FileNotFoundException || ex is DirectoryNotFoundException )
                {
                    DMCommand.LogHandledException( "CreateFamilyButtons images", ex );
                }
            }
        }
        
        /// <summary>
        /// Creates the pulldown, Project and Pipe Sizing buttons
        /// </summary>
        /// <param name="panelPulldown">Pulldown panel</param>
        /// <param name="panelProject">Project panel</param>
        /// <param name="panelPipeSizing">Pipe Sizing panel</param>
        /// <param name="suffix">Suffix for the panel, allows different images for different themes</param>
        void CreatePipeSizingButtons( RibbonPanel panelPulldown,
                                      RibbonPanel panelProject,
                                      RibbonPanel panelPipeSizing,
                                      string      suffix )
        {
            PulldownButton pulldownAeroAquaBIM = CreatePulldown( panelPulldown, "AeroAquaBIM", "AeroAquaBIM",
                    "Provides the commands on the AeroAquaBIM tab in a single menu.\n\nIntended for use on the Quick Access Toolbar.",
                    sUrlBase + "design/design-pulldown", "dmert-aero-m-32" + suffix + ".png", "dmert-aero-m-16" + suffix + ".png" );

            CreateButtons( panelProject, pulldownAeroAquaBIM,
                    cmd_PipeSizing_2_ElementEdit.name, "Element\nEdit", "cmd_PipeSizing_2_ElementEdit",
                    "Edits the selected pipes or fixtures: the sizing table and size lock of pipes, or the fixture units and flow of fixtures.",
                    sUrlBase + "design/pipe-sizing/element-edit", "dmert-aero-e-32" + suffix + ".png", "dmert-aero-e-16" + suffix + ".png" );

            CreateButtons( panelProject, pulldownAeroAquaBIM,
                    cmd_PipeSizing_3_FamilyEdit.name, "Family\nEdit", "cmd_PipeSizing_3_FamilyEdit",
                    "Edits the fixture units and flow on the pipe connectors of a placed fixture's family, and loads it back into the project.",
                    sUrlBase + "design/pipe-sizing/edit-family", "dmert-aero-f-32" + suffix + ".png", "dmert-aero-f-16" + suffix + ".png" );

            CreateButtons( panelPipeSizing, pulldownAeroAquaBIM,
                    cmd_PipeSizing_6_Settings.name, "Settings", "cmd_PipeSizing_6_Settings",
                    "Edits the sizing tables, load categories and demand curves of each piping system type.",
                    sUrlBase + "design/pipe-sizing/settings", "dmert-blue-s-32" + suffix + ".png", "dmert-blue-s-16" + suffix + ".png" );

            CreateButtons( panelPipeSizing, pulldownAeroAquaBIM,
                    cmd_PipeSizing_1_Calculate.name, "Calculate", "cmd_PipeSizing_1_Calculate",
                    "Adds up the load on every pipe of a run and sizes each one from its sizing table.",
                    sUrlBase + "design/pipe-sizing/calculate", "dmert-blue-c-32" + suffix + ".png", "dmert-blue-c-16" + suffix + ".png" );

            PulldownButton pulldownSizingTable = CreatePulldown( panelPipeSizing, "Sizing Table", "Sizing\nTable",
                    "Places a sizing table in a view, and changes how a placed one looks.",
                    sUrlBase + "design/pipe-sizing/sizing-table",
                    "dmert-blue-t-32" + suffix + ".png", "dmert-blue-t-16" + suffix + ".png" );

            CreatePulldownButtons( pulldownSizingTable, pulldownAeroAquaBIM,
                    cmd_PipeSizing_4_PlaceSizingTable.name, "cmd_PipeSizing_4_PlaceSizingTable",
                    "Places a sizing table in the active view.",
                    sUrlBase + "design/pipe-sizing/place-sizing-table" );

            CreatePulldownButtons( pulldownSizingTable, pulldownAeroAquaBIM,
                    cmd_PipeSizing_5_FormatSizingTable.name, "cmd_PipeSizing_5_FormatSizingTable",
                    "Changes the title, column headings and widths of a placed sizing table. Every placed copy of the table is redrawn.",
                    sUrlBase + "design/pipe-sizing/format-sizing-table" );
        }

        /// <summary>
        /// Creates the Customization pulldown
        /// </summary>
        /// <param name="panelCustomization">Customization panel</param>
        /// <param name="suffix">Suffix for the panel, allows different images for different themes</param>
        void CreateCustomizationPulldown( RibbonPanel panelCustomization,
                                          string      suffix )
        {
            PulldownButton pulldownCustomization = CreatePulldown( panelCustomization, "Customization", "Customization",
                "Commands for customizing the settings used by AeroAquaBIM.", sUrlBase + "design/customization/", 
                "dmert-grey-c-32" + suffix + ".png", "dmert-grey-c-16" + suffix + ".png" );

                pulldownCustomization.AddPushButton(
                    CreatePushButton( cmd_Customization_2_ProjectOptions.name, cmd_Customization_2_ProjectOptions.name, "cmd_Customization_2_ProjectOptions",
                        "Sets options for the current project: how pipe sizing tables are drawn.", sUrlBase + "design/customization/project-options", false
                ) );
                pulldownCustomization.AddSeparator();

                pulldownCustomization.AddPushButton(
                    CreatePushButton( cmd_Customization_4_Export.name, cmd_Customization_4_Export.name, "cmd_Customization_4_Export",
                        "Saves customization settings for the project as an ABIMC file.", sUrlBase + "design/customization/export-customization", false
                ) );
                pulldownCustomization.AddPushButton(
                    CreatePushButton( cmd_Customization_5_Import.name, cmd_Customization_5_Import.name, "cmd_Customization_5_Import",
                        "Loads customization settings from an ABIMC file created with the Export command.", sUrlBase + "design/customization/import-customization", false
                ) );
        }

        /// <summary>
        /// Creates the AI agent button
        /// </summary>
        /// <param name="panelAI">AI panel</param>
        void CreateAIButton( RibbonPanel panelAI, string suffix )
        {
            PushButton button = panelAI.AddItem( CreatePushButton( cmd_AI_ConfigureAgent.name, "Configure\nAI Agent", "cmd_AI_ConfigureAgent",
                "Sets up Claude Desktop, Claude Code, or Codex to work with AeroAquaBIM.", sUrlBase + "ai/configure-ai", true ) ) as PushButton;
            AddImages( button, "dmert-purple-ai-32" + suffix + ".png", "dmert-purple-ai-16" + suffix + ".png" );
        }

        /// <summary>
        /// Creates the Help pulldown
        /// </summary>
        /// <param name="panelHelp">Help panel</param>
        void CreateHelpPulldown( RibbonPanel panelHelp,
                                 string      suffix )
        {
            PulldownButton pulldownHelp = DMRibbon.MarkHelp( CreatePulldown( panelHelp, "Help", "Help",
                "Commands for obtaining help and managing your AeroAquaBIM installation.", sUrlBase + "help-ribbon/",
                "dmert-grey-h-32" + suffix + ".png", "dmert-grey-h-16" + suffix + ".png" ) );

                pulldownHelp.AddPushButton(
                    CreatePushButton( cmd_Z_01_Help_Help.name, cmd_Z_01_Help_Help.name, "cmd_Z_01_Help_Help",
                        "Opens the AeroAquaBIM command reference in a web browser.", sUrlBase + "help-ribbon/help", true
                ) );
                pulldownHelp.AddPushButton(
                    CreatePushButton( cmd_Z_02_Help_RemoteSupport.name, cmd_Z_02_Help_RemoteSupport.name, "cmd_Z_02_Help_RemoteSupport",
                        "Opens a TeamViewer instance that allows DorleRa support to remotely access your machine.", sUrlBase + "help-ribbon/remote-support", true
                ) );
                pulldownHelp.AddPushButton(
                    CreatePushButton( cmd_Z_03_Help_EmailSupport.name, cmd_Z_03_Help_EmailSupport.name, "cmd_Z_03_Help_EmailSupport",
                        "Drafts an email addressed to support@vendor.example.", sUrlBase + "help-ribbon/send-email-to-support", true
                ) );
                pulldownHelp.AddPushButton(
                    CreatePushButton( cmd_Z_04_Help_SendProject.name, cmd_Z_04_Help_SendProject.name, "cmd_Z_04_Help_SendProject",
                        "Opens a webpage you can use to send project files to DorleRa support.", sUrlBase + "help-ribbon/send-project", true
                ) );
                pulldownHelp.AddSeparator();

                pulldownHelp.AddPushButton(
                    CreatePushButton( cmd_Z_05_Help_UL.name, cmd_Z_05_Help_UL.name, "cmd_Z_05_Help_UL",
                        "Activates or updates your AeroAquaBIM license.", sUrlBase + "help-ribbon/update-license", true
                ) );
                pulldownHelp.AddPushButton(
                    CreatePushButton( cmd_Z_06_Help_CheckInLicense.name, cmd_Z_06_Help_CheckInLicense.name, "cmd_Z_06_Help_CheckInLicense",
                        "Checks in your floating license immediately so another user can check it out.", sUrlBase + "help-ribbon/check-in-floating-license", true
                ) );
                pulldownHelp.AddSeparator();

                pulldownHelp.AddPushButton(
                    CreatePushButton( cmd_Z_07_Help_CheckForUpdates.name, cmd_Z_07_Help_CheckForUpdates.name, "cmd_Z_07_Help_CheckForUpdates",
                        "Checks for a newer version of AeroAquaBIM.", sUrlBase + "help-ribbon/check-for-updates", true
                ) );
                pulldownHelp.AddSeparator();

                pulldownHelp.AddPushButton(
                    CreatePushButton( cmd_Z_09_Help_About.name, cmd_Z_09_Help_About.name, "cmd_Z_09_Help_About",
                        "Displays version and license information for AeroAquaBIM.", sUrlBase + "help-ribbon/about", true
                ) );
        }

        /// <summary>
        /// Close background services cleanly when AeroAquaBIM unloads.
        /// </summary>
        public Autodesk.Revit.UI.Result OnShutdown(Autodesk.Revit.UI.UIControlledApplication application)
        {
            // Stop the MCP server first — it owns a Named Pipe that should be
            // released cleanly so a subsequent Revit instance can re-host.
            try
            {
                ZallaNix.MCP.McpServerHost.Stop();
            }
            catch
            {
                // Shutdown must not throw.
            }

            DMAnalytics.Flush();
            return Autodesk.Revit.UI.Result.Succeeded;
        }

    }
 }
