using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Writes the Energy Settings fields passed in the arguments. Each value is read before
    /// and after the change, so the result says what each one was.
    ///
    /// Write tool — all changes run inside one write scope.
    /// </summary>
    internal static class EditEnergySettingsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            // Fields are taken in EnergyFields order, and only those present in args. A null args
            // yields none and is refused here.
            var given = LoadShared.EnergyFields.Where(f => args?[f.Key] != null).ToList();
            if (given.Count == 0)
                throw new McpException(
                    McpErrorCodes.InvalidParams,
                    "Nothing to change: pass at least one Energy Settings field ("
                    + string.Join(", ", LoadShared.EnergyFields.Select(f => f.Key)) + ").");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                var es = LoadShared.Energy(doc);
                return McpWriteScope.Write(uiapp, doc, "Edit energy settings", () =>
                {
                    var changes = new JArray();
                    foreach (var f in given)
                    {
                        JToken before;
                        // before stays null when the field cannot be read yet.
                        try { before = f.Get(doc, es); } catch { before = null; }

                        f.Set(doc, es, args[f.Key]);
                        // Regenerating after each set makes the "after" read show the new value,
                        // and the next field's "before" sees the earlier changes.
                        doc.Regenerate();

                        changes.Add(new JObject
                        {
                            ["field"] = f.Key,
                            ["before"] = before,
                            ["after"] = f.Get(doc, es),
                        });
                    }
                    return new JObject { ["changedCount"] = changes.Count, ["changes"] = changes };
                });
            });
        }
    }
}
