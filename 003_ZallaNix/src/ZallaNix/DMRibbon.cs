using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace ZallaNix
{
	/// <summary>
	/// The AeroAquaBIM ribbon tab. Each panel is made once per UI theme (its name ends "-light" or "-dark", for the
	/// images drawn for that theme) and only the active theme's panels show. Family-only buttons (marked) show in
	/// family documents, the other commands in projects, and the Help pulldown (marked) in both.
	/// </summary>
	public static class DMRibbon
	{
		static readonly Dictionary<string, List<RibbonPanel>> dictPanels = new Dictionary<string, List<RibbonPanel>>();
		static readonly HashSet<RibbonItem> setFamily = new HashSet<RibbonItem>();
		static readonly HashSet<RibbonItem> setHelp = new HashSet<RibbonItem>();

		/// <summary>Adds the tab to Revit's ribbon, unless it is there already.</summary>
		public static void CreateTab( UIControlledApplication app, string sTab )
		{
			if( dictPanels.ContainsKey( sTab ) )
				return;
			try
			{
				app.CreateRibbonTab( sTab );
			}
			catch( Autodesk.Revit.Exceptions.ArgumentException )
			{
				// another DorleRa add-in made the tab: share it
			}
			dictPanels[ sTab ] = new List<RibbonPanel>();
		}

		/// <summary>The tab's panel of this name, made if it isn't there yet.</summary>
		public static RibbonPanel CreatePanel( UIControlledApplication app, string sTab, string sName )
		{
			if( !dictPanels.TryGetValue( sTab, out List<RibbonPanel> panels ) )
			{
				CreateTab( app, sTab );
				panels = dictPanels[ sTab ];
			}
			RibbonPanel panel = panels.FirstOrDefault( p => p.Name == sName );
			if( panel == null )
			{
				panel = app.CreateRibbonPanel( sTab, sName );
				panels.Add( panel );
			}
			return panel;
		}

		/// <summary>Marks a button that works in family documents only.</summary>
		public static PushButton MarkFamily( PushButton button )
		{
			if( button != null )
				setFamily.Add( button );
			return button;
		}

		/// <summary>Marks the Help pulldown, shown whatever the document.</summary>
		public static PulldownButton MarkHelp( PulldownButton pulldown )
		{
			if( pulldown != null )
				setHelp.Add( pulldown );
			return pulldown;
		}

		/// <summary>Shows the panels of the active theme (sThemeSuffix "-light" or "-dark") with the items for the active
		/// document; a panel left with nothing to show is hidden.</summary>
		public static void ApplyVisibility( string sTab, string sThemeSuffix, bool bFamily )
		{
			if( !dictPanels.TryGetValue( sTab, out List<RibbonPanel> panels ) )
				return;

			foreach( RibbonPanel panel in panels )
			{
				bool bAnyShown = false;
				foreach( RibbonItem item in panel.GetItems() )
				{
					item.Visible = setHelp.Contains( item ) || setFamily.Contains( item ) == bFamily;
					bAnyShown |= item.Visible;
				}
				panel.Visible = panel.Name.EndsWith( sThemeSuffix ) && bAnyShown;
			}
		}
	}
}
