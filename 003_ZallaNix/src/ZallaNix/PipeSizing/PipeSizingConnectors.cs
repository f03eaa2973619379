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
                var type = c.PipeSystemType;
                return type.ToString();
            }
            catch { return null; }
        }
    }
}
