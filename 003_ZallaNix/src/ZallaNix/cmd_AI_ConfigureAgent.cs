/*
 * Runs a Revit command that only shows the agent dialog, and holds the static helpers that read
 * and write each agent's MCP configuration. ConfigPath picks the agent's file. Status reads that
 * file to tell whether the add-in's server entry is there, and Configure rewrites it with an entry
 * pointing at ShimPath. The JSON agents' files are parsed and edited under "mcpServers", while the
 * TOML agent's file is edited line by line, with IsOurTomlTable deciding which table headers
 * belong to the add-in. Status and Configure share ServerName, so Status recognises exactly what
 * Configure writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZallaNix.AI;

namespace ZallaNix
{
    /// <summary>
    /// Sets up Claude Desktop, Claude Code, or Codex to work with AeroAquaBIM: adds AeroAquaBIM's MCP server (mcp-shim,
    /// installed beside the add-in) to the agent chosen in AIConfigureAgentDialog. The other servers and settings there stay.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class cmd_AI_ConfigureAgent : IExternalCommand
    {
        /// <summary>
        /// Passed to the analytics and to the error handler, so both report the command under this
        /// name.
        /// </summary>
        public static string name = "Configure AI Agent";

        /// <summary>The name of AeroAquaBIM's server in each agent's configuration.</summary>
        internal const string ServerName = "aeroaquabim";

        /// <summary>
        /// The three agents in a fixed order; HostName and ConfigPath turn each one into its label
        /// and its configuration file.
        /// </summary>
        internal static readonly McpHost[] Hosts = { McpHost.ClaudeDesktop, McpHost.ClaudeCode, McpHost.Codex };

        /// <summary>
        /// The dialog does the work. This method wraps it so that any exception it throws is
        /// reported through HandleException and ends as Result.Failed, and the analytics scope is
        /// disposed on every return.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (DMAnalytics.BeginCommand())
            {
                try
                {
                    DMAnalytics.ArmCommand(name);

                    new AIConfigureAgentDialog().ShowDialog();
                }
                catch (Exception ex)
                {
                    DMCommand.HandleException(name, commandData.Application.Application, ex);
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
        }

        /// <summary>The MCP server the agents start: mcp-shim, installed beside the add-in.</summary>
        internal static string ShimPath => DMUtil.InstallFilePath("mcp-shim" + (OperatingSystem.IsWindows() ? ".exe" : ""));

        /// <summary>
        /// Any value other than the first two is labelled as the TOML agent, the same fallback that
        /// ConfigPath's default branch uses.
        /// </summary>
        internal static string HostName(McpHost host) =>
            host == McpHost.ClaudeDesktop ? "Claude Desktop" : host == McpHost.ClaudeCode ? "Claude Code" : "Codex";

        /// <summary>The user's MCP configuration file of an agent.</summary>
        internal static string ConfigPath(McpHost host)
        {
            // The home folder serves the last two agents; the first agent's file lives under the
            // roaming application-data folder instead.
            string sHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            switch (host)
            {
                case McpHost.ClaudeDesktop:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");
                case McpHost.ClaudeCode:
                    return Path.Combine(sHome, ".claude.json");
                default:
                    // An empty variable counts as unset. With no override the file is
                    // <home>/.codex/config.toml; with the variable set to /opt/agent it is
                    // /opt/agent/config.toml.
                    string sCodexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
                    return Path.Combine(string.IsNullOrEmpty(sCodexHome) ? Path.Combine(sHome, ".codex") : sCodexHome, "config.toml");
            }
        }

        /// <summary>Whether the agent's configuration has AeroAquaBIM's server, with the text shown for it.</summary>
        internal static McpHostStatus Status(McpHost host, string sConfigPath)
        {
            // A missing file reads as null, which the next line treats as not configured without
            // trying to parse it.
            string sText = File.Exists(sConfigPath) ? File.ReadAllText(sConfigPath) : null;
            // The TOML agent is checked by its table headers, the others by an object under
            // mcpServers. Malformed JSON makes JsonServers return null, so it counts as not
            // configured instead of throwing.
            bool bConfigured = sText != null && (host == McpHost.Codex ? TomlHasServer(sText) : JsonServers(sText)?[ServerName] is JObject);

            var status = new McpHostStatus { Host = host, Label = HostName(host) };
            // The cases are tried in order. An entry that is present wins; otherwise the existence
            // of the file's folder separates an agent that isn't set up from one that seems not to
            // be installed.
            if (bConfigured)
            {
                status.State = McpHostState.Configured;
                status.Detail = "Set up in " + sConfigPath;
            }
            else if (Directory.Exists(Path.GetDirectoryName(sConfigPath)))
            {
                status.State = McpHostState.NotConfigured;
                status.Detail = "Not set up yet: " + sConfigPath;
            }
            else
            {
                // Reached only when even the folder that would hold the file is missing.
                status.State = McpHostState.NotInstalled;
                status.Detail = "Not found on this computer (" + Path.GetDirectoryName(sConfigPath) + " is missing)";
            }
            return status;
        }

        /// <summary>Adds (or replaces) AeroAquaBIM's server in the agent's configuration file, keeping everything else in it.</summary>
        internal static McpConfigureResult Configure(McpHost host, string sConfigPath, string sShimPath)
        {
            string sHost = HostName(host);
            // The shim is checked before the configuration is read, so a missing install never
            // leaves an agent pointing at a file that doesn't exist.
            if (!File.Exists(sShimPath))
                return McpConfigureResult.Fail(sHost + " was not set up",
                    "AeroAquaBIM's MCP server isn't installed: " + sShimPath + " is missing. Reinstall AeroAquaBIM.");

            // A missing file counts as empty, which gives a fresh configuration holding only the
            // server entry.
            string sText = File.Exists(sConfigPath) ? File.ReadAllText(sConfigPath) : "";
            string sUpdated;
            // The TOML text is rewritten line by line without parsing. The JSON text is parsed and
            // then serialised again.
            if (host == McpHost.Codex)
            {
                sUpdated = WithTomlServer(sText, sShimPath);
            }
            else
            {
                JObject config;
                try
                {
                    // A blank file starts a new object instead of failing to parse. A parse error
                    // returns before anything is written, so the user's file stays as it was.
                    config = sText.Trim() == "" ? new JObject() : ReadJson(sText);
                }
                catch (JsonException ex)
                {
                    return McpConfigureResult.Fail(sHost + " was not set up",
                        sConfigPath + " isn't valid JSON (" + ex.Message + "). It was left unchanged; correct or remove it, then try again.");
                }
                // An absent mcpServers key gets an empty object. A key that is present but not an
                // object fails below instead of being overwritten.
                if (config["mcpServers"] == null)
                    config["mcpServers"] = new JObject();
                if (!(config["mcpServers"] is JObject servers))
                    return McpConfigureResult.Fail(sHost + " was not set up",
                        "\"mcpServers\" in " + sConfigPath + " isn't an object. It was left unchanged; correct it, then try again.");

                // The entry holds the shim's full path and an empty argument list, e.g.
                // {"command": "<install>/mcp-shim.exe", "args": []}.
                var server = new JObject { ["command"] = sShimPath, ["args"] = new JArray() };
                // Only the second agent's entry carries a transport type. It is added as the first
                // property, giving {"type": "stdio", "command": ..., "args": []}.
                if (host == McpHost.ClaudeCode)
                    server.AddFirst(new JProperty("type", "stdio"));
                // Assigning by name replaces any existing entry of that name, so running Configure
                // again still leaves one entry, not two.
                servers[ServerName] = server;
                // The whole file is written back indented, so its layout can change even where its
                // content does not.
                sUpdated = config.ToString(Formatting.Indented);
            }

            try
            {
                // Creates the folder for a first-time configuration and does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(sConfigPath));
                File.WriteAllText(sConfigPath, sUpdated);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only file-system and permission failures become a message; any other exception
                // reaches the caller.
                return McpConfigureResult.Fail(sHost + " was not set up", sConfigPath + " couldn't be written: " + ex.Message);
            }
            return McpConfigureResult.Ok(sHost + " is set up to work with AeroAquaBIM",
                "AeroAquaBIM's MCP server was added to " + sConfigPath + ". Restart " + sHost + " to use it.");
        }

        // Dates and numbers are kept as written: nothing else in the user's file changes.
        static JObject ReadJson(string sText)
        {
            // Non-integer numbers are read as decimals instead of doubles, keeping their digits,
            // and date-like strings stay strings, so both serialise back as they were read.
            using (var reader = new JsonTextReader(new StringReader(sText)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                return JObject.Load(reader);
        }

        static JObject JsonServers(string sText)
        {
            try
            {
                // A missing mcpServers key and a value that isn't an object both give null, which
                // Status reads as not configured.
                return ReadJson(sText)["mcpServers"] as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Codex keeps its servers in config.toml as [mcp_servers.<name>] tables (with sub-tables such as .env).
        static bool IsOurTomlTable(string sLine)
        {
            // Anything after a # is a TOML comment, and spaces and tabs are dropped, so "[
            // mcp_servers . aeroaquabim ] # note" becomes "[mcp_servers.aeroaquabim]".
            string sHeader = sLine.Split('#')[0].Replace(" ", "").Replace("\t", "");
            // The trailing dot matches sub-tables such as [mcp_servers.aeroaquabim.env]. A
            // different server, such as [mcp_servers.aeroaquabim2], matches neither test.
            return sHeader == "[mcp_servers." + ServerName + "]" || sHeader.StartsWith("[mcp_servers." + ServerName + ".");
        }

        static bool TomlHasServer(string sText)
        {
            // CRLF is folded to LF first. Otherwise a trailing carriage return, which
            // IsOurTomlTable doesn't strip, would make a header fail the comparison.
            foreach (string sLine in sText.Replace("\r\n", "\n").Split('\n'))
                if (IsOurTomlTable(sLine))
                    return true;
            return false;
        }

        /// <summary>The TOML with AeroAquaBIM's server table (and its sub-tables) replaced by one for sShimPath.</summary>
        internal static string WithTomlServer(string sToml, string sShimPath)
        {
            // Any CRLF in the input makes every output line end in CRLF. An empty or LF-only file
            // gets LF.
            string sNewLine = sToml.Contains("\r\n") ? "\r\n" : "\n";
            var kept = new List<string>();
            bool bInOurs = false;
            foreach (string sLine in sToml.Replace("\r\n", "\n").Split('\n'))
            {
                // Only header lines change the state, so each key follows the decision of the
                // header above it. The add-in's table and its sub-tables are dropped, and the next
                // foreign table turns keeping back on.
                if (sLine.TrimStart().StartsWith("["))
                    bInOurs = IsOurTomlTable(sLine);
                if (!bInOurs)
                    kept.Add(sLine);
            }
            // Trace: "[a]\nx=1\n\n[mcp_servers.aeroaquabim]\ncommand=\"old\"\n" keeps "[a]", "x=1"
            // and "". The trailing blanks are trimmed, and one blank line is added back, so
            // exactly one empty line separates the new table from the rest.
            while (kept.Count > 0 && kept[kept.Count - 1].Trim() == "")
                kept.RemoveAt(kept.Count - 1);
            // An empty file gets no leading blank line, so its output starts with the header.
            if (kept.Count > 0)
                kept.Add("");

            kept.Add("[mcp_servers." + ServerName + "]");
            // Backslashes are escaped before quotes; the reverse order would double the backslash
            // added for each quote. C:\Tools\mcp-shim.exe is written as "C:\\Tools\\mcp-shim.exe".
            kept.Add("command = \"" + sShimPath.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            kept.Add("args = []");
            // The joined text ends with a newline, so the rewritten file always closes with one.
            return string.Join(sNewLine, kept) + sNewLine;
        }
    }
}
