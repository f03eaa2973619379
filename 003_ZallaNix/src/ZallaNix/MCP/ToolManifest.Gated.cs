using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    internal static partial class ToolManifest
    {
        // A consolidated tool behind a gate: left out of tools/list, and its calls refused, while the gate is closed.
        static JObject OpEntry(string name, string description, bool readOnly, bool destructive, ToolGate gate,
            JObject shared, params JObject[] ops)
        {
            JObject entry = OpEntry(name, description, readOnly, destructive, shared, ops);
            if (gate != ToolGate.None) entry[GateKey] = (int)gate;
            return entry;
        }
    }
}
