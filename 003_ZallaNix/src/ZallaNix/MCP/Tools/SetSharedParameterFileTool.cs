/*
 * Sets Revit's application-wide shared-parameter file path and reports what Revit reads from it. A
 * restore or an empty path is applied directly, with no file checks. The DorleRa keyword is
 * swapped for the path returned by StableCopy. Any other path must be absolute and must exist,
 * unless create is true, in which case an empty file and its folder are written first. After the
 * path is set, the file is opened to report read-only state and per-group definition counts, or a
 * warning if Revit returns nothing. Each response includes the previous path, so a caller can send
 * it back with restore.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Points Revit at the shared-parameter file the shared-parameter tools resolve by name.
    ///
    /// <para>
    /// The setting is APPLICATION-WIDE (<c>Application.SharedParametersFilename</c>), so it is a
    /// session-level operation rather than a per-document one.
    /// </para>
    /// </summary>
    internal static class SetSharedParameterFileTool
    {
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            if (args == null) throw new McpException(McpErrorCodes.ErrInvalidParams, "request is required.");

            var filePath = args.Value<string>("filePath");
            // Only a missing filePath is refused. An empty string is valid and means clear the
            // setting.
            if (filePath == null)
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    "filePath is required: an absolute path to a shared-parameter .txt, 'DorleRa', or \"\" for none.");
            // Trimming comes before both the keyword test and the empty-path test, so a
            // whitespace-only path is treated as a clear.
            filePath = filePath.Trim();

            var dorleRa = DorleRaSharedParameterFile.IsKeyword(filePath);
            // Both flags default to false when absent or null.
            var create = args.Value<bool?>("create") ?? false;
            var restore = args.Value<bool?>("restore") ?? false;

            // Refused before dispatch, so this combination never reaches Revit.
            if (restore && dorleRa)
                throw new McpException(McpErrorCodes.ErrInvalidParams,
                    "restore takes the previousFilePath to put back, not 'DorleRa'.");

            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                var app = uiapp.Application;

                // Restoring / clearing touches no file on disk, so it skips the existence checks that
                // would otherwise refuse an empty path outright.
                if (restore || filePath == "")
                {
                    string previous = null;
                    // Reading the old value is best effort. A failure reports previousFilePath as
                    // "".
                    try { previous = app.SharedParametersFilename; } catch { }
                    // With restore, the given path is applied as-is, with no absolute-path or
                    // existence check. restored is reported true for a plain clear as well.
                    try { app.SharedParametersFilename = filePath; }
                    catch (Exception ex)
                    {
                        throw new McpException(McpErrorCodes.ErrRevitApi,
                            "Revit would not set the shared-parameter file back to '" + filePath + "': " + ex.Message,
                            new JObject { ["kind"] = "SetFileFailed" });
                    }

                    var cleared = new JObject { ["filePath"] = filePath, ["previousFilePath"] = previous ?? "", ["restored"] = true };
                    // fileExists:false appears only for a non-empty path that is missing on disk.
                    // Otherwise the key is omitted.
                    if (filePath != "" && !File.Exists(filePath)) cleared["fileExists"] = false;
                    return cleared;
                }

                // Resolve the keyword AFTER the restore/clear branch, so the keyword cannot be
                // "restored to" — it names a file, it is not a way of naming the one that was there.
                if (dorleRa) filePath = DorleRaSharedParameterFile.StableCopy();

                // The absolute-path check applies after keyword substitution, so it also covers
                // the path StableCopy returns.
                if (!Path.IsPathRooted(filePath))
                    throw new McpException(McpErrorCodes.ErrInvalidParams,
                        "filePath must be an absolute path on the machine running Revit; got '" + filePath + "'.",
                        new JObject { ["kind"] = "PathNotAbsolute" });

                string previousPath = null;
                // Read before any file is created or the setting is changed, so it holds the value
                // in force when the call began.
                try { previousPath = app.SharedParametersFilename; } catch { }

                var created = false;
                if (!File.Exists(filePath))
                {
                    if (!create)
                        throw new McpException(McpErrorCodes.ErrInvalidParams,
                            "No file at '" + filePath + "'. Pass create:true to start a new (empty) shared-parameter file there, " +
                            "or give the path of an existing one.",
                            new JObject { ["kind"] = "FileNotFound" });
                    try
                    {
                        var dir = Path.GetDirectoryName(filePath);
                        // GetDirectoryName can return an empty value for a root path. The folder
                        // is only created when it is named and missing.
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        // The file must exist before Revit is pointed at it.
                        File.WriteAllText(filePath, "");
                        created = true;
                    }
                    catch (Exception ex)
                    {
                        throw new McpException(McpErrorCodes.ErrRevitApi, "Could not create '" + filePath + "': " + ex.Message,
                            new JObject { ["kind"] = "CreateFailed" });
                    }
                }

                try { app.SharedParametersFilename = filePath; }
                catch (Exception ex)
                {
                    throw new McpException(McpErrorCodes.ErrRevitApi,
                        "Revit would not accept '" + filePath + "' as the shared-parameter file: " + ex.Message,
                        new JObject { ["kind"] = "SetFileFailed" });
                }

                DefinitionFile defFile = null;
                // A throwing open is treated the same as a null result: opened is false and the
                // warning branch runs.
                try { defFile = app.OpenSharedParameterFile(); } catch { }

                var data = new JObject
                {
                    ["filePath"] = filePath,
                    ["previousFilePath"] = previousPath ?? "",
                    ["created"] = created,
                    ["opened"] = defFile != null,
                };
                if (dorleRa) data["dorleRaFile"] = true;

                if (defFile != null)
                {
                    // A failed read reports not-read-only rather than failing the whole operation.
                    var readOnly = false;
                    // An unreadable IsReadOnly is reported as not read-only instead of failing the
                    // call.
                    try { readOnly = defFile.IsReadOnly; } catch { }
                    data["isReadOnly"] = readOnly;

                    var groups = new JArray();
                    var parameterCount = 0;
                    try
                    {
                        // Counts are summed across groups. Example: group A with 3 definitions and
                        // B with 2 gives groupCount 2 and parameterCount 5. A failure partway
                        // keeps the groups already counted.
                        foreach (DefinitionGroup group in defFile.Groups)
                        {
                            var n = 0;
                            try { foreach (Definition _ in group.Definitions) n++; } catch { }
                            parameterCount += n;
                            groups.Add(new JObject { ["name"] = SharedParameterFileScope.SafeName(group), ["parameterCount"] = n });
                        }
                    }
                    catch { }
                    data["groupCount"] = groups.Count;
                    data["parameterCount"] = parameterCount;
                    data["groups"] = groups;
                }
                else
                {
                    data["warnings"] = new JArray
                    {
                        "Revit accepted the path but returned no shared-parameter file for '" + filePath + "'. It may not be a " +
                        "shared-parameter file. A newly created empty file reads as empty until the first parameter is added, which is normal."
                    };
                }

                // The note is added whether or not the file opened, because the setting already
                // changed either way.
                data["note"] = "This is an APPLICATION-level Revit setting (Manage > Shared Parameters), not a per-document one: it affects " +
                               "this whole Revit session and every add-in in it, and it persists after Revit restarts. DorleRa's own " +
                               "commands temporarily repoint it at their bundled file and restore it, so do not assume this value is still " +
                               "current later — the shared-parameter tools all accept a per-call sharedParameterFile for exactly that reason.";
                return data;
            });
        }
    }
}
