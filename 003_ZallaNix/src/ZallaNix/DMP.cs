/*
 * Holds a shared-parameters file name and four fixed GUIDs as static members for other code to
 * read; nothing here opens the file or looks up the GUIDs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix
{
    class DMP
    {
        public const string SharedParametersFilename = "AeroAquaBIM Shared Parameters.txt";
        /// <summary>
        /// Each GUID is parsed from its string when the class is first used, so a malformed string
        /// would throw at that point.
        /// </summary>
        public static System.Guid ABIM_Flow                       = new System.Guid( "A606454E-0327-4B8B-8AC7-B0C066592AE8" );
        public static System.Guid ABIM_FlowLabel                  = new System.Guid( "62FDE1C3-0490-4F70-9D4A-92D81C4596B1" );
        public static System.Guid ABIM_FlowStep1Label             = new System.Guid( "F917234E-4CAB-4B96-8D7E-127F3173131C" );
        public static System.Guid ABIM_FlowStep2Label             = new System.Guid( "415D15B9-6892-43D2-A135-DD3A65952F86" );
    }
}
