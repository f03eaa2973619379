/*
 * Reports a connector's pipe system type as text, or null when reading it throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix.PipeSizing
{
    public static class PipeSizingConnectors
    {
        public static string Classification(Connector c)
        {
            try
            {
                return c.PipeSystemType.ToString();
            }
            catch { return null; }
        }
    }
}
