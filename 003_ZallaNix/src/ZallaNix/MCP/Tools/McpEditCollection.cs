using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The per-element verdicts of a list write: a row per element that was written, left unchanged or
    /// failed, and buckets for the requests that named no element at all. Renders as
    /// {count, failedCount, totalCount, rolledBack?, &lt;key&gt;:[rows], &lt;bucket&gt;?}.
    /// </summary>
    internal sealed class McpEditCollection
    {
        private readonly List<JObject> _rows = new List<JObject>();
        private readonly Dictionary<string, JArray> _rejected = new Dictionary<string, JArray>();
        private int _failed;

        /// <summary>How many requests named an element that exists.</summary>
        public int ResolvedCount { get; set; }

        /// <summary>True once the whole call was rolled back.</summary>
        public bool RolledBack { get; private set; }

        /// <summary>A request that names nothing to write (an id that is not in the document), under its bucket.</summary>
        public void Reject(string bucket, JToken value)
        {
            if (!_rejected.TryGetValue(bucket, out JArray list)) _rejected[bucket] = list = new JArray();
            list.Add(value);
        }

        /// <summary>A row that was written, or was already as asked.</summary>
        public void Succeeded(JObject entry) => _rows.Add(entry);

        /// <summary>A row that failed, with the reason and its data (kind and the rest).</summary>
        public void Failed(JObject entry, string message, JToken data)
        {
            entry["error"] = message;
            if (data is JObject o)
            {
                if (o["kind"] != null) entry["errorKind"] = o["kind"];
                var rest = new JObject(o.Properties().Where(p => p.Name != "kind"));
                if (rest.HasValues) entry["errorData"] = rest;
            }
            _rows.Add(entry);
            _failed++;
        }

        /// <summary>The whole call was rolled back: every row says so, including the ones that had been written.</summary>
        public void MarkAllRolledBack()
        {
            RolledBack = true;
            foreach (var row in _rows) row["rolledBack"] = true;
        }

        public JObject ToJson(string key, JObject extra)
        {
            int total = _rows.Count + _rejected.Values.Sum(a => a.Count);
            var o = new JObject
            {
                ["count"] = RolledBack ? 0 : _rows.Count - _failed,
                ["failedCount"] = _failed,
                ["totalCount"] = total,
            };
            if (RolledBack) o["rolledBack"] = true;
            if (extra != null)
                foreach (var p in extra.Properties()) o[p.Name] = p.Value;
            o[key] = new JArray(_rows.Cast<object>().ToArray());
            foreach (var kv in _rejected) o[kv.Key] = kv.Value;
            return o;
        }
    }
}
