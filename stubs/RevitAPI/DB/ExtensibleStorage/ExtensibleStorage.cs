// Stand-in for Autodesk.Revit.DB.ExtensibleStorage (Revit API): schemas registered for the session, entities kept per element (copied on read and write, journaled with the element), and DataStorage elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// SchemaBuilder.Finish turns its field builders into Field objects and registers the schema in
    /// a session-wide map keyed by GUID, so a second Finish with the same GUID throws. An entity
    /// keeps field values by field name. An element keeps one entity per schema GUID and swaps in a
    /// whole new map on each write, handing the old map to the document so the change can be
    /// undone.
    /// </summary>
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public enum ContainerType { Simple = 0, Array = 1, Map = 2 }

    public partial class Schema : IDisposable
    {
        // Schemas live in the application's memory, for every document of the session.
        static readonly Dictionary<Guid, Schema> Registered = new();

        readonly List<Field> _fields = new();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
        public string SchemaName { get; internal set; } = "";
        public string VendorId { get; internal set; } = "";
        public string Documentation { get; internal set; } = "";
        public Guid ApplicationGUID { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;
        public bool IsValidObject => true;

        // The add-in runs as every vendor and application here: only its own schemas exist.
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);
        public IList<Field> ListFields() => _fields.ToList();

        internal void AddField(Field f) => _fields.Add(f);

        public static Schema Lookup(Guid guid)
        {
            lock (Registered) return Registered.TryGetValue(guid, out var s) ? s : null;
        }

        public static IList<Schema> ListSchemas()
        {
            lock (Registered) return Registered.Values.ToList();
        }

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registered[schema.GUID] = schema;
                return schema;
            }
        }

        public override bool Equals(object obj) => obj is Schema s && s.GUID == GUID;
        public override int GetHashCode() => GUID.GetHashCode();
        /// <summary>
        /// Dispose does nothing in this stub, so IsValidObject stays true; in Revit a disposed
        /// object reports false.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Field : IDisposable
    {
        internal Field(Schema schema, string name, ContainerType container, Type keyType, Type valueType)
        {
            Schema = schema;
            FieldName = name;
            ContainerType = container;
            KeyType = keyType;
            ValueType = valueType;
        }

        public Schema Schema { get; }
        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public Type KeyType { get; }
        public Type ValueType { get; }
        public string Documentation { get; internal set; } = "";
        public bool IsValidObject => true;
        public void Dispose() { }
    }

    public partial class FieldBuilder : IDisposable
    {
        internal readonly string Name;
        internal readonly ContainerType Container;
        internal readonly Type KeyType;
        internal readonly Type ValueType;
        internal string Documentation = "";

        internal FieldBuilder(string name, ContainerType container, Type keyType, Type valueType)
        {
            Name = name; Container = container; KeyType = keyType; ValueType = valueType;
        }

        public FieldBuilder SetDocumentation(string documentation) { Documentation = documentation ?? ""; return this; }
        public void Dispose() { }
    }

    public partial class SchemaBuilder : IDisposable
    {
        readonly Guid _guid;
        readonly List<FieldBuilder> _fields = new();
        string _name = "", _vendor = "", _documentation = "";
        Guid _application;
        AccessLevel _read = AccessLevel.Public, _write = AccessLevel.Public;

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _vendor = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { _documentation = documentation; return this; }
        public SchemaBuilder SetApplicationGUID(Guid applicationGUID) { _application = applicationGUID; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { _read = readAccessLevel; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { _write = writeAccessLevel; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => AddField(new FieldBuilder(fieldName, ContainerType.Simple, null, fieldType));
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => AddField(new FieldBuilder(fieldName, ContainerType.Array, null, fieldType));
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => AddField(new FieldBuilder(fieldName, ContainerType.Map, keyType, valueType));

        FieldBuilder AddField(FieldBuilder f)
        {
            // Only empty or repeated field names are refused here, and any field type or schema
            // name passes; Revit refuses names it does not accept as identifiers and field types
            // outside its supported set.
            if (string.IsNullOrEmpty(f.Name) || _fields.Any(x => x.Name == f.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field name is empty or already used in this schema.");
            _fields.Add(f);
            return f;
        }

        public bool Ready() => !string.IsNullOrEmpty(_name);

        public Schema Finish()
        {
            if (!Ready())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            var schema = new Schema(_guid)
            {
                SchemaName = _name,
                VendorId = _vendor,
                Documentation = _documentation,
                ApplicationGUID = _application,
                ReadAccessLevel = _read,
                WriteAccessLevel = _write,
            };
            foreach (var f in _fields)
                schema.AddField(new Field(schema, f.Name, f.Container, f.KeyType, f.ValueType) { Documentation = f.Documentation });
            return Schema.Register(schema);
        }

        public void Dispose() { }
    }

    // One schema's values on one element. An entity is a value: reading it from an element gives a copy, and
    // writing it back stores a copy.
    public partial class Entity : IDisposable
    {
        readonly Dictionary<string, object> _values = new();

        public Entity() { }

        public Entity(Schema schema)
        {
            Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("schema");
        }

        public Entity(Guid schemaGUID) : this(Schema.Lookup(schemaGUID)) { }

        public Entity(Entity other)
        {
            Schema = other.Schema;
            foreach (var kv in other._values) _values[kv.Key] = Copy(kv.Value);
        }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValidObject => true;
        public bool IsValid() => Schema != null;

        public T Get<T>(Field field) => Get<T>(RequireField(field).FieldName);

        public T Get<T>(string fieldName)
        {
            var field = RequireField(fieldName);
            if (_values.TryGetValue(field.FieldName, out var v))
                return (T)Copy(v);
            // An unset field reads as its type's empty value.
            if (field.ContainerType == ContainerType.Simple)
                return typeof(T) == typeof(string) ? (T)(object)"" : default;
            return (T)Copy(Empty(field));
        }

        public void Set<T>(Field field, T value) => Set(RequireField(field).FieldName, value);

        public void Set<T>(string fieldName, T value)
        {
            var field = RequireField(fieldName);
            if (value == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
            _values[field.FieldName] = Copy(value);
        }

        public void Clear(Field field) => _values.Remove(RequireField(field).FieldName);
        public void Clear(string fieldName) => _values.Remove(RequireField(fieldName).FieldName);

        Field RequireField(Field field)
        {
            if (Schema == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (field == null || !Equals(field.Schema, Schema))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to this entity's schema.");
            return field;
        }

        Field RequireField(string fieldName)
        {
            if (Schema == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            return Schema.GetField(fieldName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field named " + fieldName + ".");
        }

        static object Empty(Field field)
        {
            if (field.ContainerType == ContainerType.Array)
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
            return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
        }

        // Containers are copied, so the caller's list or map and the stored one never share.
        static object Copy(object v)
        {
            if (v is IDictionary map)
            {
                var args = v.GetType().GetInterfaces().Concat(new[] { v.GetType() })
                    .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IDictionary<,>))?.GetGenericArguments();
                var copy = (IDictionary)Activator.CreateInstance(args != null ? typeof(Dictionary<,>).MakeGenericType(args) : v.GetType());
                foreach (DictionaryEntry e in map) copy[e.Key] = e.Value;
                return copy;
            }
            if (v is IList list && !(v is Array))
            {
                var arg = v.GetType().GetInterfaces().Concat(new[] { v.GetType() })
                    .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IList<>))?.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(arg != null ? typeof(List<>).MakeGenericType(arg) : v.GetType());
                foreach (var e in list) copy.Add(e);
                return copy;
            }
            return v;
        }

        public void Dispose() { }
    }

    // An element that holds only extensible storage data.
    public partial class DataStorage : Element
    {
        DataStorage() { }

        public static DataStorage Create(Document document)
        {
            var storage = new DataStorage();
            document.Add(storage);
            return storage;
        }
    }

    public partial class ExtensibleStorageFilter : ElementQuickFilter
    {
        readonly Guid _schema;
        public ExtensibleStorageFilter(Guid schemaGuid) { _schema = schemaGuid; }
        internal override bool Passes(Element e) => e.HasEntity(_schema);
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        // The element's entities by schema. The map is never changed in place: a write puts a new one, so a copied
        // element (which shares the map at first) and a rollback each keep their own.
        Dictionary<Guid, Entity> _entities = new();

        internal bool HasEntity(Guid schema) => _entities.ContainsKey(schema);

        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
            return _entities.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            PutEntities(new Dictionary<Guid, Entity>(_entities) { [entity.SchemaGUID] = new Entity(entity) });
        }

        public bool DeleteEntity(Schema schema)
        {
            if (schema == null || !_entities.ContainsKey(schema.GUID)) return false;
            var next = new Dictionary<Guid, Entity>(_entities);
            next.Remove(schema.GUID);
            PutEntities(next);
            return true;
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();

        // Another element's entities, as content of a document being built (not journaled).
        internal void CopyEntitiesFrom(Element other) => _entities = other._entities;

        // Another element's entities, journaled: a family loaded into a project brings its stored data.
        internal void SetEntitiesFrom(Element other) => PutEntities(other._entities);

        void PutEntities(Dictionary<Guid, Entity> next)
        {
            var old = _entities;
            Document?.Changed(this, () => _entities = old);
            _entities = next;
        }
    }
}
