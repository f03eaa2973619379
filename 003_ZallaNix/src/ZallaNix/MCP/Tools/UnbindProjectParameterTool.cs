/*
 * Finds one project parameter by GUID or name among the document's own bindings. It refuses a
 * missing match, an ambiguous match, or one of the product's managed shared parameters, then
 * removes the binding in one transaction. The binding kind, categories and JSON snapshot are
 * captured before removal, so the result can still describe what was deleted. The snapshot is
 * returned under "was", and no shared-parameter file is opened at any point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Removes a project parameter's BINDING — which, because the binding is the contract between the
    /// parameter and its categories, deletes the parameter and every value it holds.
    /// </summary>
    internal static class UnbindProjectParameterTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.ErrInvalidParams, "request is required.");

            var want = args.Value<string>("parameter");
            if (string.IsNullOrWhiteSpace(want))
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    "parameter is required (the project parameter's name, or a shared-parameter GUID). Resolved against the DOCUMENT's " +
                    "bindings, so no shared-parameter file is needed.");
            // The trimmed text is used both for the GUID parse and for the name comparison.
            want = want.Trim();

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var doc = DocumentTarget.Resolve(uiapp, args).Document;
                if (doc.IsReadOnly)
                    throw new McpException(McpErrorCodes.ErrDocumentReadOnly, "'" + doc.Title + "' is read-only.",
                        new JObject { ["kind"] = "DocumentReadOnly" });

                var bindings = ProjectParameterCommon.All(doc);

                Guid wantGuid;
                List<ProjectParameterCommon.Bound> matches;
                // Text that parses as a GUID is matched only against shared bindings' GUIDs, never
                // against names. Otherwise names match case-insensitively, so "Area" and "AREA"
                // both match "area", giving two matches and the ambiguity error.
                if (Guid.TryParse(want, out wantGuid))
                    matches = bindings.Where(e => e.IsShared && e.Guid == wantGuid).ToList();
                else
                    matches = bindings.Where(e => string.Equals(e.Name, want, StringComparison.OrdinalIgnoreCase)).ToList();

                if (matches.Count == 0)
                    throw new McpException(McpErrorCodes.ErrParamNotFound,
                        $"'{want}' is not a project parameter in '{doc.Title}'. Call list_project_parameters to see them.",
                        new JObject { ["kind"] = "ProjectParameterNotFound" });
                if (matches.Count > 1)
                    throw new McpException(McpErrorCodes.ErrInvalidParams,
                        $"'{want}' matches {matches.Count} project parameters in '{doc.Title}'. Pass the GUID to say which.",
                        new JObject { ["kind"] = "ProjectParameterAmbiguous" });

                // By this point there is exactly one match.
                var bound = matches[0];

                // The product writes its computed values into its own shared parameters; unbinding one
                // would delete those values from every element in the project, so it is refused.
                if (bound.IsShared && bound.Guid != Guid.Empty && ManagedParameters.IsManagedGuid(bound.Guid))
                    throw new McpException(McpErrorCodes.ErrProjectParameterManaged,
                        $"'{bound.Name}' is one of {McpServerHost.Product}'s own shared parameters. Unbinding it would " +
                        "delete it from every element in this project, and the product writes its computed values into it — the model " +
                        "would keep calculating with nowhere to put the answers, with nothing about the breakage pointing back here. Refused.",
                        new JObject { ["kind"] = "ManagedProjectParameter", ["guid"] = bound.Guid.ToString() });

                // Captured before the transaction so the note and "was" can still describe the
                // binding after Remove deletes it.
                var bindingKind = ProjectParameterCommon.BindingKind(bound.Binding);
                var removedCats = ProjectParameterCommon.CategoriesOf(bound.Binding);
                var before = ProjectParameterCommon.BoundJson(bound, includeCategories: true);

                // Both scopes close together. The transaction is disposed first, then the write
                // scope.
                using (var guard = new McpWriteScope(uiapp, 1))
                using (var tx = new Transaction(doc, "Unbind project parameter (MCP)"))
                {
                    tx.Start();
                    bool ok;
                    try
                    {
                        // Remove deletes the parameter AND every stored value on its bound categories.
                        ok = doc.ParameterBindings.Remove(bound.Definition);
                    }
                    catch (Exception ex)
                    {
                        // A failing rollback is swallowed so Revit's original exception message is
                        // what gets reported.
                        try { tx.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ErrRevitApi, "Revit failed removing '" + bound.Name + "': " + ex.Message,
                            FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "UnbindFailed" }));
                    }
                    if (!ok)
                    {
                        try { tx.RollBack(); } catch { }
                        throw new McpException(McpErrorCodes.ErrRevitApi,
                            "Revit refused to remove the binding for '" + bound.Name + "' (Remove returned false; nothing changed).",
                            FamilyManagerCommon.WithIntercepted(guard, new JObject { ["kind"] = "UnbindRefused" }));
                    }

                    // Committed before the result is built, so "removed" is only reported after
                    // the change has been saved.
                    guard.Commit(tx, "Unbind project parameter (MCP)");
                    var data = new JObject
                    {
                        ["document"] = doc.Title,
                        ["removed"] = true,
                        ["parameter"] = bound.Name ?? "",
                        ["was"] = before,
                        ["note"] = $"The binding is gone, so the parameter and EVERY VALUE it held on the {removedCats.Count} bound " +
                                   $"{bindingKind.ToLowerInvariant()} categories are removed from this project. Re-binding it " +
                                   "(manage_parameters op bind) creates it empty — the old values do not come back. The definition itself is untouched " +
                                   "in the shared-parameter file."
                    };
                    // Warnings collected by the write scope during the commit are added to the
                    // result.
                    guard.AttachWarnings(data);
                    return data;
                }
            });
        }
    }
}
