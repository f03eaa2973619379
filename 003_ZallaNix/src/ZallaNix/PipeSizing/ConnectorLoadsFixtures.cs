using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using static ZallaNix.PipeSizing.ConnectorLoadNames;

namespace ZallaNix.PipeSizing;

/// One project fixture of the family, with everything the window needs to
/// fill its rows and to compute.
public class FixtureLoadsInput
{
    public long ElementId;
    public string FamilyKey;
    public string Family;
    public string Type;
    public IList<string> TypeNames = new List<string>();

    /// The fixture's connectors, as the window works in them.
    public IList<FixtureConnectorReading> Connectors = new List<FixtureConnectorReading>();

    /// The family's stored data at the opening.
    public ConnectorLoadsData FamilyData;

    /// The fixture's instance overrides, at the opening.
    public ConnectorLoadsInstanceData Overrides;

    /// Reads one of the fixture's value parameters by name.
    public Func<string, double?> ReadParameter;

    /// <summary>
    /// The element id keeps two fixtures of the same family and type apart in the list.
    /// </summary>
    public string Label => $"{Family}: {Type} ({ElementId})";
}

/// One row's effective of one value, with the connector and type it was
/// taken from, so a changed row can be written back.
public class FixtureLoadsTarget
{
    public int Fixture;
    public ConnectorRecord Record;
    public TypeRecord Type;

    /// <summary>
    /// The family's own stored value of one name for this row's connector in this type, as opposed
    /// to the fixture's instance override.
    /// </summary>
    public double? Family(string name) => Type.Get(Record.Id, name);
}

/// One row opened against the project's fixtures, with the targets it is
/// written back to.
public class FixtureLoadsRow
{
    public string Label;
    public string System;
    public List<FixtureLoadsTarget> Targets = new();
    public List<string> Added = new();
}
