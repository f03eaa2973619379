using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZallaNix
{
    /// <summary>
    /// The one reader and writer for DorleRa's extensible storage data
    /// </summary>
    public static class InfoStorage
    {
        // Each stored object is one JSON string whose top level holds a section per
        // feature. New data adds a section; nothing about the storage changes.
        private static readonly Guid ApplicationGuid = new Guid("6BDBB801-3024-4CA0-A689-51714CD3F042");
        /// <summary>
        /// Entities are found by these GUIDs, so a new value would leave all existing element or
        /// project data unread.
        /// </summary>
        private static readonly Guid ElementSchemaGuid = new Guid("D3DDBCD0-208E-4EFB-88FB-1A65BE4BB7AE");
        private static readonly Guid ProjectSchemaGuid = new Guid("4242DAED-ACD1-49DA-AED7-5083B9BD81C7");
        /// <summary>
        /// The single field of both schemas; every feature shares it through its own top-level JSON
        /// section.
        /// </summary>
        private const string JsonField = "Json";

        /// <summary>
        /// Create (if don't exist) a new schema
        /// </summary>
        private static Schema GetSchema(Guid guid, string name, string documentation)
        {
            // Builds only when no schema with this GUID is registered. An existing one is returned
            // as is, so edits to the builder settings below never reach it.
            Schema schema = Schema.Lookup(guid);
            if (schema is object)
            {
                return schema;
            }
            SchemaBuilder schemaBuilder = new SchemaBuilder(guid);
            // Public read and write access lets any add-in open these entities.
            schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
            schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
            schemaBuilder.SetVendorId("DMRT");
            schemaBuilder.SetSchemaName(name);
            schemaBuilder.SetApplicationGUID(ApplicationGuid);
            schemaBuilder.SetDocumentation(documentation);
            schemaBuilder.AddSimpleField(JsonField, typeof(string));
            return schemaBuilder.Finish();
        }

        /// <summary>
        /// Prototype Element Schema
        /// </summary>
        private static Schema ElementSchema => GetSchema(ElementSchemaGuid,
            "ABIM_ElementInfo", "DorleRa data of one element, a JSON object with a section per feature");

        /// <summary>
        /// Prototype Project Schema
        /// </summary>
        private static Schema ProjectSchema => GetSchema(ProjectSchemaGuid,
            "ABIM_ProjectInfo", "DorleRa data of the project, a JSON object with a section per feature");

        /// <summary>
        /// Parse the stored JSON
        /// </summary>
        private static JObject ReadObject(Entity entity)
        {
            // An element without an entity of this schema simply has no data; that is not an
            // error.
            if (entity is null || !entity.IsValid())
                return null;
            string json = entity.Get<string>(JsonField);
            // An empty or blank string counts the same as a missing entity.
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try { return JObject.Parse(json); }
            catch (JsonException ex)
            {
                // Damaged JSON is not treated as absent. The commands catch this exception type
                // and stop, so defaults never silently replace unreadable data.
                throw new InvalidOperationException(
                    "The AeroAquaBIM data on the element can't be read: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// One section of a stored object, as JSON text
        /// </summary>
        private static string Section(JObject info, string section)
        {
            // Only object-valued sections count. For example, in {"a":{"x":1},"b":5}, section "a"
            // reads as {"x":1} and "b" reads as null.
            return info?[section] is JObject data ? data.ToString(Formatting.None) : null;
        }

        /// <summary>
        /// A stored object with one section replaced; null when no section remains
        /// </summary>
        private static JObject WithSection(JObject info, string section, string json)
        {
            // Changes the object it is given. A null start means the first section is written into
            // a new object.
            info = info ?? new JObject();
            if (json is null)
            {
                info.Remove(section);
            }
            else
            {
                // The text must be a JSON object; other JSON makes JObject.Parse throw.
                info[section] = JObject.Parse(json);
            }
            // Null tells the caller to delete the entity instead of storing an empty object.
            return ElementInfoCopy.HasSections(info) ? info : null;
        }

        /// <summary>
        /// Parse the stored JSON, with a copied element's references rebased
        /// onto the element named by its unique id
        /// </summary>
        private static JObject ReadElementInfo(Element element)
        {
            // A null element reads as no data instead of failing.
            return element is null ? null
                : ElementInfoCopy.Resolve(ReadObject(element.GetEntity(ElementSchema)), element.UniqueId);
        }

        /// <summary>
        /// One section of an element's stored data, null when it has none
        /// </summary>
        public static string ReadSection(Element element, string section)
        {
            return Section(ReadElementInfo(element), section);
        }

        /// <summary>
        /// Replace one section of an element's stored data; a null JSON removes it,
        /// and the entity is dropped once no section remains
        /// </summary>
        public static void WriteSection(Element element, string section, string json)
        {
            Schema schema = ElementSchema;
            Entity entity = element.GetEntity(schema);
            // Goes through the copy resolution, so a copied element's references are rebased
            // before one section is replaced. Every other section is written back unchanged.
            JObject info = WithSection(ReadElementInfo(element), section, json);
            // The owner is added after WithSection's emptiness check, so it never keeps an
            // otherwise empty entity alive.
            if (info is object)
            {
                // Anchor the data on this element, so a later copy can be told apart.
                info["owner"] = element.UniqueId;
            }
            if (info is null)
            {
                // Deletes only when an entity exists; removing a section that was never written
                // changes nothing.
                if (entity.IsValid())
                    element.DeleteEntity(schema);
                return;
            }
            // A new entity replaces the whole stored string. Like every entity change, this must
            // run inside an open transaction.
            Entity write = new Entity(schema);
            write.Set(schema.GetField(JsonField), info.ToString(Formatting.None));
            element.SetEntity(write);
        }

        /// <summary>
        /// Every element of a type carrying this schema's entity
        /// </summary>
        public static IEnumerable<T> ElementsWithInfo<T>(Document doc) where T : Element
        {
            // Makes sure the schema is registered in this session before filtering by its GUID.
            _ = ElementSchema;
            // T must be a class that OfClass accepts.
            return new FilteredElementCollector(doc).OfClass(typeof(T))
                .WherePasses(new ExtensibleStorageFilter(ElementSchemaGuid)).Cast<T>();
        }

        /// <summary>
        /// The project data storages, oldest first
        /// </summary>
        private static List<DataStorage> ProjectStorages(Document doc)
        {
            Schema schema = ProjectSchema;
            // DataStorage elements that lack this schema belong to other data and are left out.
            // Lower ids come first, and the first one is the storage that writes keep.
            return new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
                .Where(d => d.GetEntity(schema).IsValid())
                .OrderBy(d => d.Id.GetIdValue()).ToList();
        }

        /// <summary>
        /// The ids of the project data storages
        /// </summary>
        public static List<ElementId> ProjectStorageIds(Document doc)
        {
            return ProjectStorages(doc).Select(d => d.Id).ToList();
        }

        /// <summary>
        /// One section of the project data; when a publishing gap left more than one storage,
        /// the oldest one wins
        /// </summary>
        public static string ReadProjectSection(Document doc, string section)
        {
            // This is the oldest storage that holds this section, which need not be the oldest
            // storage overall.
            return ReadProjectSections(doc, section).FirstOrDefault();
        }

        /// <summary>
        /// The section of every project data storage, for a reader to merge
        /// </summary>
        public static List<string> ReadProjectSections(Document doc, string section)
        {
            Schema schema = ProjectSchema;
            // Storages without the section are skipped, so positions in the result don't match
            // positions in the storage list.
            return ProjectStorages(doc)
                .Select(d => Section(ReadObject(d.GetEntity(schema)), section))
                .Where(j => j != null).ToList();
        }

        /// <summary>
        /// Replace one section of the project data on the oldest storage. Every other
        /// section of that storage is kept; any other storage loses this section.
        /// </summary>
        public static void WriteProjectSection(Document doc, string section, string json)
        {
            Schema schema = ProjectSchema;
            List<DataStorage> storages = ProjectStorages(doc);
            DataStorage keep = storages.FirstOrDefault();
            // Surplus storages lose this section even when json is null. After a write, only the
            // kept storage holds it.
            foreach (DataStorage surplus in storages.Skip(1))
            {
                // A publishing gap's storage: remove this section, and its entity once empty.
                JObject extra = WithSection(ReadObject(surplus.GetEntity(schema)), section, null);
                if (extra is null) surplus.DeleteEntity(schema);
                else
                {
                    Entity move = new Entity(schema);
                    move.Set(schema.GetField(JsonField), extra.ToString(Formatting.None));
                    surplus.SetEntity(move);
                }
            }

            // With no storage yet, the section starts from an empty object.
            JObject info = WithSection(ReadObject(keep?.GetEntity(schema)), section, json);
            if (info is null)
            {
                // Only the entity is removed. The emptied DataStorage then drops out of
                // ProjectStorages, so a later write creates a new one and runs the first-data
                // steps again.
                if (keep != null)
                    keep.DeleteEntity(schema);
                return;
            }
            // A storage is created only when something remains to write; clearing a section in a
            // project without storage creates nothing.
            if (keep is null)
            {
                keep = DataStorage.Create(doc);
                // First project data: mark the storage editable and record the start of pipe sizing.
                DMUtil.MarkEditable(keep);
                DMAnalytics.TrackPipeSizingInitialized(doc);
            }
            Entity write = new Entity(schema);
            write.Set(schema.GetField(JsonField), info.ToString(Formatting.None));
            keep.SetEntity(write);
        }
    }
}
