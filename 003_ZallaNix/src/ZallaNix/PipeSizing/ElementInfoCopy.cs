using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix.PipeSizing
{
    /// <summary>
    /// Writes one element's analysis data under another id.
    ///
    /// The data records which element owns it. Data written under an id other than its
    /// owner's is a copy: a copy keeps its other sections, but drops the linked fixture
    /// section and the loads measured down a link from its pipe-sizing section, and a
    /// pipe-sizing section that then holds nothing goes with it. The owner's data stands
    /// regardless.
    /// </summary>
    public static class ElementInfoCopy
    {
        public const string OwnerKey = "owner";
        public const string PipeSizingSection = "pipeSizing";
        public const string LinkedFixtureSection = "linkedFixture";
        public const string ConnectorLoadsSection = "connectorLoads";

        public static bool IsCopy(JObject info, string uniqueId)
        {
            // A missing or non-string owner, or a null id, never makes a copy.
            return info?[OwnerKey] is JValue owner
                && owner.Type == JTokenType.String
                && uniqueId is not null
                && (string)owner != uniqueId;
        }

        /// <summary>
        /// The info <paramref name="uniqueId"/> should hold: its own copy, or a copy of its own.
        /// Null when the info holds no section besides its owner.
        /// </summary>
        public static JObject Resolve(JObject info, string uniqueId)
        {
            if (info is null) return null;
            // The caller's object is never altered.
            info = (JObject)info.DeepClone();
            if (IsCopy(info, uniqueId))
            {
                if (info[PipeSizingSection] is JObject pipeSizing)
                {
                    var kept = PipeSettingsOnly(pipeSizing);
                    if (kept is null) info.Remove(PipeSizingSection);
                    else info[PipeSizingSection] = kept;
                }
                info.Remove(LinkedFixtureSection);
            }
            // The result is stamped as owned by its new holder, so writing it again under the same
            // id is not a copy. With a null id the old owner stays.
            if (uniqueId is not null) info[OwnerKey] = uniqueId;
            // Example: { "owner": "x", "linkedFixture": {...} } resolved under "y" drops
            // linkedFixture, leaves only owner, and returns null.
            return HasSections(info) ? info : null;
        }

        public static bool HasSections(JObject info)
        {
            return info is not null && info.Properties().Any(p => p.Name != OwnerKey);
        }

        public static string ResolveJson(string infoJson, string uniqueId)
        {
            return Resolve(PipeSizingJson.ParseObject(infoJson), uniqueId)?.ToString(Formatting.None);
        }

        /// <summary>
        /// <paramref name="section"/> without what was measured down a link — its loads and
        /// base load — or null when that is all it held.
        /// Checking what remains through <see cref="PipeSizingPipeData.FromJson"/> keeps the
        /// set of real pipe properties in one place.
        /// </summary>
        private static JObject PipeSettingsOnly(JObject section)
        {
            section = (JObject)section.DeepClone();
            section.Remove("loads");
            section.Remove("baseLoad");
            try
            {
                var remaining = PipeSizingPipeData.FromJson(section.ToString(Formatting.None));
                // Only the remaining properties are checked. The section returned still holds any
                // unknown keys.
                return remaining.IsEmpty ? null : section;
            }
            catch (System.InvalidOperationException)
            {
                // An unreadable copy is kept as it stands rather than silently replaced.
                return section;
            }
        }
    }
}
