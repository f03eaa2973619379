/*
 * Runs on Revit through RevitDispatcher and describes connector loads in one of three ways, tried
 * in order. First come picked fixtures, then a project family named by familyId or typeId, and
 * finally an open family document. The first match returns the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZallaNix.PipeSizing;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    // Describes the connector loads of a family: that of picked fixtures,
    // a project family given by familyId / typeId, or an open family
    // document.
    internal static class DescribeConnectorLoadsTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // When fixtures apply, they take priority and the other argument forms are never
                // checked.
                if (ConnectorLoadsFixtureTools.Fixtures(uiapp, args, out var projectDoc, out var refs))
                    return ConnectorLoadsFixtureTools.Describe(
                        ConnectorLoadsFixtureTools.Open(projectDoc, refs));
                if (ConnectorLoadsShared.ProjectFamily(
                        uiapp, args, out var projDoc, out var family, out var typeName))
                {
                    var result = new JObject();
                    // result only collects the warnings raised while opening the family. They are
                    // copied onto described, and the edit is disposed once the description is
                    // built.
                    using (var edit = ConnectorLoadsShared.OpenFromProject(
                               uiapp, projDoc, family, typeName, result))
                    {
                        var described = Describe(edit.FamilyDoc,
                            ConnectorLoadsProject.CategoryNames(projDoc));
                        ConnectorLoadsShared.AddProject(described, edit, result);
                        return described;
                    }
                }
                // Reached only when neither fixtures nor a project family were given.
                return Describe(ConnectorLoadsShared.FamilyDocument(uiapp, args));
            });
        }

        private static JObject Describe(
            Document doc, Dictionary<string, List<string>>? projectNames = null)
        {
            ConnectorLoadsFamily session;
            // A failure to read the stored loads is reported as ConnectorLoadsUnreadable.
            try { session = ConnectorLoadsFamily.Open(doc, true, projectNames, true); }
            catch (InvalidOperationException ex)
            {
                throw new McpException(-32003, ex.Message,
                    new JObject { ["kind"] = "ConnectorLoadsUnreadable" });
            }
            var result = ConnectorLoadsShared.Describe(session);
            // "stored" says whether the document already holds stored connector loads.
            result["stored"] = ConnectorLoadsFamily.Stored(doc) != null;
            ConnectorLoadsShared.AddFindings(result,
                session.Opened, "reconcileFindings");
            return result;
        }
    }
}
