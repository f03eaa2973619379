/*
 * Points the session's shared-parameter file at the file a call names, or keeps the session's file
 * when the call names none, and opens that file once. RequireDefinition looks definitions up in
 * the opened file. Dispose puts back the previous filename, but only when the constructor changed
 * it. When the constructor fails, it calls Dispose itself before throwing, because a caller's
 * using block never gets the object, so the session setting is restored.
 * DorleRaSharedParameterFile turns the keyword into a path to a per-user copy of the bundled file.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The shared-parameter file one call works in: the file the call names (for this call only, the session's
    /// setting is put back on Dispose), else the session's file. Opened once for the whole call.
    /// </summary>
    internal sealed class SharedParameterFileScope : IDisposable
    {
        private readonly Application _app;
        private readonly string _previous;
        /// <summary>
        /// Set only when the session filename was changed; Dispose restores nothing without it.
        /// </summary>
        private readonly bool _switched;
        private readonly DefinitionFile _file;

        public SharedParameterFileScope(Application app, string sharedFile)
        {
            _app = app;
            if (!string.IsNullOrWhiteSpace(sharedFile))
            {
                // Outside the keyword, whitespace and then surrounding double quotes are trimmed,
                // so a quoted absolute path is accepted.
                string path = DorleRaSharedParameterFile.IsKeyword(sharedFile) ? DorleRaSharedParameterFile.StableCopy() : sharedFile.Trim().Trim('"');
                if (!Path.IsPathRooted(path))
                    throw new McpException(McpErrorCodes.ErrInvalidParams, $"sharedParameterFile must be an absolute path; got '{path}'.",
                        new JObject { ["kind"] = "PathNotAbsolute" });
                if (!File.Exists(path))
                    throw new McpException(McpErrorCodes.ErrInvalidParams, $"No shared-parameter file at '{path}'.",
                        new JObject { ["kind"] = "FileNotFound" });
                // The old setting is captured before the switch. If it cannot be read, "" is
                // stored and restored.
                try { _previous = app.SharedParametersFilename; } catch { _previous = ""; }
                app.SharedParametersFilename = path;
                _switched = true;
            }
            try { _file = app.OpenSharedParameterFile(); }
            catch (Exception ex)
            {
                // The session setting is restored before the error is raised; FilePath in the
                // message is read after that.
                Dispose();
                throw new McpException(McpErrorCodes.ErrRevitApi, $"Revit could not read the shared-parameter file '{FilePath}': {ex.Message}",
                    new JObject { ["kind"] = "SharedParameterFileUnreadable" });
            }
            if (_file == null)
            {
                // FilePath is read before Dispose, which may restore another filename, so the
                // message names the file that failed.
                string current = FilePath;
                Dispose();
                throw new McpException(McpErrorCodes.ErrDocumentReadOnly,
                    string.IsNullOrEmpty(current)
                        ? "No shared-parameter file is set. Pass sharedParameterFile, or set one with manage_parameters op set_shared_file."
                        : $"The shared-parameter file '{current}' could not be opened (missing, or not a shared-parameter file).",
                    new JObject { ["kind"] = "NoSharedParameterFile" });
            }
        }

        /// <summary>The file in use.</summary>
        public string FilePath
        {
            // This reads the live session setting, not a stored copy, and a failing read gives "".
            get { try { return _app.SharedParametersFilename ?? ""; } catch { return ""; } }
        }

        /// <summary>
        /// The definition named (its name, or its GUID), optionally only in the named group. Not found, or found in
        /// several groups without one being named, is -32602/-32002 with the candidates.
        /// </summary>
        public ExternalDefinition RequireDefinition(string nameOrGuid, string groupName)
        {
            // With no group named, all groups are searched; a named group matches ignoring case.
            var all = _file.Groups
                .Where(g => string.IsNullOrWhiteSpace(groupName) || string.Equals(g.Name, groupName.Trim(), StringComparison.OrdinalIgnoreCase))
                .SelectMany(g => g.Definitions.Cast<Definition>()).OfType<ExternalDefinition>().ToList();
            string want = (nameOrGuid ?? "").Trim();
            // Text that parses as a GUID is matched only by GUID. A name first needs an exact,
            // case-sensitive match.
            var hits = Guid.TryParse(want, out Guid guid)
                ? all.Where(d => d.GUID == guid).ToList()
                : all.Where(d => string.Equals(d.Name, want, StringComparison.Ordinal)).ToList();
            // A case-insensitive match is tried only when the exact match found nothing, so
            // "Width" wins over "width" when both exist.
            if (hits.Count == 0 && !Guid.TryParse(want, out _))
                hits = all.Where(d => string.Equals(d.Name, want, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 1) return hits[0];
            if (hits.Count > 1)
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    $"'{want}' is in several groups of '{FilePath}' ({string.Join(", ", hits.Select(h => SafeName(h.OwnerGroup)))}); pass sharedParameterGroup, or the GUID.",
                    new JObject { ["kind"] = "SharedParameterAmbiguous" });
            // The error lists at most 60 names from the searched groups and adds an ellipsis when
            // there are more.
            throw new McpException(McpErrorCodes.ErrParamNotFound,
                $"'{want}' is not a definition in {(string.IsNullOrWhiteSpace(groupName) ? "" : "group '" + groupName + "' of ")}'{FilePath}'. It has: " +
                string.Join(", ", all.Take(60).Select(d => "'" + d.Name + "'")) + (all.Count > 60 ? ", …" : "") + ".",
                new JObject { ["kind"] = "SharedParameterNotFound" });
        }

        /// <summary>
        /// Reading a definition's name can throw; here that gives null instead.
        /// </summary>
        public static string SafeDefName(Definition d)
        {
            try { return d?.Name; } catch { return null; }
        }

        public static string SafeName(DefinitionGroup g)
        {
            try { return g?.Name ?? ""; } catch { return ""; }
        }

        public void Dispose()
        {
            // A scope that never switched leaves the session setting alone, even when the caller
            // changed it meanwhile.
            if (!_switched) return;
            try { _app.SharedParametersFilename = _previous ?? ""; } catch { }
        }
    }

    /// <summary>
    /// The product's own bundled shared-parameter file, named by the keyword 'DorleRa'.
    /// </summary>
    internal static class DorleRaSharedParameterFile
    {
        public const string Keyword = "DorleRa";

        /// <summary>
        /// The keyword matches after trimming and ignoring case; null matches nothing.
        /// </summary>
        public static bool IsKeyword(string s) => string.Equals((s ?? "").Trim(), Keyword, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A copy of the bundled file in the user's customization folder, refreshed when the bundled one is newer, so
        /// Revit's setting never points into the install folder.
        /// </summary>
        public static string StableCopy()
        {
            string bundled = DMUtil.InstallFilePath(DMP.SharedParametersFilename);
            if (!File.Exists(bundled))
                throw new McpException(McpErrorCodes.ErrDocumentReadOnly,
                    $"{McpServerHost.Product}'s shared-parameter file is not installed beside the add-in ('{bundled}').",
                    new JObject { ["kind"] = "BundledFileMissing" });
            string copy = Path.Combine(DMUtil.CreateCustomizationFolder(McpServerHost.Product), DMP.SharedParametersFilename);
            // The copy is written when it is missing or older than the bundled file, and the
            // existing copy is overwritten. Otherwise the path to the existing copy is returned
            // unchanged.
            if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) < File.GetLastWriteTimeUtc(bundled))
                File.Copy(bundled, copy, true);
            return copy;
        }
    }
}
