using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Folds the common shape mistakes in structured arguments into the form the schema declares, before dispatch.
    ///
    /// Every rule needs the schema to define the intended spelling, and applies only to a wrong container, never a
    /// wrong leaf:
    /// <list type="bullet">
    /// <item>a bare value where the schema declares an array is wrapped in an array;</item>
    /// <item>a singular key whose plural the schema declares as an array is moved to that plural;</item>
    /// <item>a flat key put where the call's record of options goes (<c>{"height": 10}</c> beside <c>{"itemOptions": …}</c>)
    /// is moved into that record, where exactly one such record declares it.</item>
    /// </list>
    /// Folding never overrides what the caller gave: a value is placed only where nothing has been set. When both are given
    /// the call is rejected, naming both. A key the schema does not declare otherwise is left for the handler's own error.
    /// </summary>
    internal static class ArgForms
    {
        /// <summary>
        /// Normalizes <paramref name="args"/> against <paramref name="schema"/>, recursing into every object and list the
        /// schema declares. At the top level, pass the op's own <c>inputSchema</c> as the schema.
        /// </summary>
        public static void Normalize(JObject args, JObject schema, string path = "")
        {
            if (args == null) return;
            JObject props = schema?["properties"] as JObject;
            if (props == null) return;
            
            // The list is a snapshot, because the loop removes properties from args, and removing
            // them while enumerating args.Properties() directly would throw.
            List<JProperty> attempted = args.Properties().ToList();
            foreach (JProperty prop in attempted)
            {
                // Declared keys are already in the right place. op and revitInstanceId are never
                // moved, even though the op's schema does not declare them.
                if (props[prop.Name] != null || prop.Name == "op" || prop.Name == "revitInstanceId") continue;
                string plural = PluralOf(props, prop.Name);
                if (plural != null)
                {
                    if (args[plural] != null) throw Conflict(path, prop.Name, plural, prop.Name + " is " + plural + " with one item");
                    // A singular given as a list is moved as it is, and a bare value is wrapped:
                    // {"name":"A"} becomes {"names":["A"]}.
                    args[plural] = prop.Value is JArray ? prop.Value : new JArray(prop.Value);
                    prop.Remove();
                    continue;
                }
                string host = OptionsHostOf(props, prop.Name);
                if (host == null) continue;
                JObject options = args[host] as JObject;
                if (options == null)
                {
                    // A host holding something other than an object (for example a string) is left
                    // alone. Only a missing or explicit-null host gets a new empty record.
                    if (args[host] != null && args[host].Type != JTokenType.Null) continue;
                    options = new JObject();
                    args[host] = options;
                }
                if (options[prop.Name] != null) throw Conflict(path, prop.Name, host + "." + prop.Name, prop.Name + " is a field of " + host);
                options[prop.Name] = prop.Value;
                prop.Remove();
            }
            
            // This second pass runs after folding, so values just moved to a plural or into an
            // options record are also wrapped and recursed into.
            foreach (KeyValuePair<string, JToken> declared in props)
            {
                JObject sub = declared.Value as JObject;
                if (sub == null) continue;
                JToken value = args[declared.Key];
                if (value == null || value.Type == JTokenType.Null) continue;
                
                if (IsOnly(sub, "array"))
                {
                    // A string that starts with "[" is not wrapped, so text already holding a list
                    // does not become a one-item list of text.
                    bool readable = value.Type == JTokenType.String && ((string)value).TrimStart().StartsWith("[");
                    if (!(value is JArray) && !readable) args[declared.Key] = new JArray(value);
                    
                    JArray items = args[declared.Key] as JArray;
                    if (items != null && sub["items"] is JObject itemSchema && IsOnly(itemSchema, "object"))
                    {
                        for (int i = 0; i < items.Count; i++)
                            if (items[i] is JObject item) Normalize(item, itemSchema, path + declared.Key + "[" + i + "].");
                    }
                }
                else if (IsOnly(sub, "object") && args[declared.Key] is JObject child)
                {
                    Normalize(child, sub, path + declared.Key + ".");
                }
            }
        }
        
        /// <summary>The schema's word for a thing called by its singular, if it declares one: <c>name</c>→<c>names</c>, <c>key</c>→<c>keys</c>, <c>copy</c>→<c>copies</c>.</summary>
        private static string PluralOf(JObject props, string name)
        {
            List<string> candidates = new List<string> { name + "s", name + "es" };
            // "copy" becomes "copies". The length check keeps a lone "y" from turning into "ies".
            if (name.Length > 1 && name.EndsWith("y", StringComparison.Ordinal)) candidates.Add(name.Substring(0, name.Length - 1) + "ies");
            foreach (string guess in candidates)
                if (props[guess] is JObject prop && IsOnly(prop, "array")) return guess;
            return null;
        }
        
        /// <summary>
        /// The call's record of options that declares <paramref name="name"/>, if exactly one does. Only properties whose
        /// name ends in <c>Options</c>, whose schema is an object and which declare <paramref name="name"/> among their
        /// own properties count.
        /// </summary>
        private static string OptionsHostOf(JObject props, string name)
        {
            List<string> hosts = props.Properties()
                .Where(delegate (JProperty h)
                {
                    return h.Name.EndsWith("Options", StringComparison.Ordinal) && h.Value is JObject o
                        && IsOnly(o, "object") && (o["properties"] as JObject)?[name] != null;
                })
                .Select(delegate (JProperty h) { return h.Name; })
                .ToList();
            // With zero or several hosts, null is returned and the flat key stays where it is,
            // since the intended record is ambiguous.
            return hosts.Count == 1 ? hosts[0] : null;
        }
        
        /// <summary><c>{"type":"object"}</c> or <c>{"type":"array"}</c> alone — not nullable, not an alternative of several shapes — which is what makes the reading of a mistake unambiguous.</summary>
        private static bool IsOnly(JObject schema, string type)
        {
            // A type list such as ["object","null"] is a JArray, not a JValue, so it never
            // matches.
            return schema["type"] is JValue only && only.Type == JTokenType.String && (string)only == type;
        }
        
        private static McpException Conflict(string path, string given, string other, string why)
        {
            // Both full paths go into the message and into data.fields, so the caller can drop
            // either one.
            return new McpException(
                McpErrorCodes.InvalidParamsCode,
                "Pass '" + path + given + "' or '" + path + other + "', not both: " + why + ".",
                new JObject
                {
                    ["kind"] = "ConflictingArguments",
                    ["fields"] = new JArray(path + given, path + other),
                });
        }
    }
}
