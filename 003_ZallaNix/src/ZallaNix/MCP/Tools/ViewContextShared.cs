using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// A view as the view tools report it: its id, name, type and level, whether it is the active view or a
    /// template, and (unless compact) its scale; with includeSettings its graphics settings too.
    /// </summary>
    internal static class ViewContextShared
    {
        public static JObject ViewInfo(View v, ElementId activeId, bool compact = false, bool includeSettings = true)
        {
            var j = new JObject
            {
                ["viewId"] = v.Id.GetIdValue(),
                ["name"] = ViewToolsShared.NameOf(v),
                ["viewType"] = v.ViewType.ToString(),
                ["isTemplate"] = v.IsTemplate,
                ["isActive"] = activeId != null && activeId == v.Id,
            };
            if (v.GenLevel != null)
            {
                j["levelId"] = v.GenLevel.Id.GetIdValue();
                j["level"] = v.GenLevel.Name;
            }
            if (v is ViewSheet sheet) j["sheetNumber"] = sheet.SheetNumber;
            if (compact) return j;

            try { if (!(v is ViewSheet) && !(v is ViewSchedule)) j["scale"] = v.Scale; } catch { }
            if (!includeSettings) return j;
            try { j["detailLevel"] = v.DetailLevel.ToString().ToLowerInvariant(); } catch { }
            try { j["displayStyle"] = ViewToolsShared.DisplayStyleName(v.DisplayStyle); } catch { }
            try { j["cropBoxActive"] = v.CropBoxActive; } catch { }
            return j;
        }
    }
}
