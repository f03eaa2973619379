// Stand-in for Revit's shared parameters (Revit API): the shared-parameter file's groups and definitions
// (DefinitionFile, DefinitionGroups, DefinitionGroup, Definitions, ExternalDefinition), and the
// SharedParameterElement a document holds for each shared parameter it uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid, DefinitionGroup group) { Name = name; GUID = guid; OwnerGroup = group; }
        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
    }

    public partial class Definitions : APIObject, IEnumerable<Definition>
    {
        internal readonly List<Definition> List = new();
        public int Size => List.Count;
        public Definition get_Item(string name) => List.FirstOrDefault(d => d.Name == name);
        public IEnumerator<Definition> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup : APIObject
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public partial class DefinitionGroups : APIObject, IEnumerable<DefinitionGroup>
    {
        internal readonly List<DefinitionGroup> List = new();
        public int Size => List.Count;
        public DefinitionGroup get_Item(string name) => List.FirstOrDefault(g => g.Name == name);
        public IEnumerator<DefinitionGroup> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionFile : APIObject
    {
        internal DefinitionFile(string filename) { Filename = filename; }
        public string Filename { get; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        // Revit's tab-separated shared-parameter file: GROUP <id> <name> and PARAM <guid> <name> <datatype>
        // <datacategory> <group id> ... lines; '#' lines and the '*' header lines are skipped.
        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile(path);
            var groups = new Dictionary<string, DefinitionGroup>(StringComparer.Ordinal);
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                if (f.Length >= 3 && f[0] == "GROUP")
                {
                    var g = new DefinitionGroup(f[2]);
                    groups[f[1]] = g;
                    file.Groups.List.Add(g);
                }
                else if (f.Length >= 6 && f[0] == "PARAM" && Guid.TryParse(f[1], out var guid) && groups.TryGetValue(f[5], out var owner))
                {
                    owner.Definitions.List.Add(new ExternalDefinition(f[2], guid, owner));
                }
            }
            return file;
        }
    }

    public partial class ParameterElement : Element
    {
        protected ParameterElement() { }
        internal InternalDefinition Definition;
        public InternalDefinition GetDefinition() => Definition;
    }

    public partial class SharedParameterElement : ParameterElement
    {
        protected SharedParameterElement() { }
        public Guid GuidValue { get; internal set; }

        public static SharedParameterElement Lookup(Document document, Guid guidValue) =>
            document.Elements.Values.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guidValue);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        // The file SharedParametersFilename names; null when none is set or it is not on disk.
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() =>
            !string.IsNullOrEmpty(SharedParametersFilename) && System.IO.File.Exists(SharedParametersFilename)
                ? Autodesk.Revit.DB.DefinitionFile.Read(SharedParametersFilename) : null;
    }
}
