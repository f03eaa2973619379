/*
 * Holds the results of reading a pipe run for a sizing check. PipeSizingReadException carries a
 * failure kind with the element ids it concerns. PipeSizingRead gathers the sizing input, the
 * pipes keyed by string, the system types, and lists of element ids and notes for each kind of
 * problem found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ZallaNix.PipeSizing;

/// <summary>A failure to read the run, with the elements it concerns.</summary>
public class PipeSizingReadException : Exception
{
    public readonly string Kind;
    public readonly List<long> ElementIds;
    public PipeSizingReadException(string kind, string message, IEnumerable<long> elementIds = null)
        : base(message) { Kind = kind; ElementIds = elementIds?.ToList() ?? new(); }
}

/// <summary>What was read off the model for a sizing check.</summary>
public class PipeSizingRead
{
    public PipeSizingInput Input = new();
    public bool Drainage;
    public string SourceRule;
    public Element Source;
    public bool NoVent;
    public Dictionary<string, Pipe> Pipes = new();
    public List<PipingSystemType> SystemTypes = new();
    public List<long> PassedThrough = new(), FlexPipes = new(), OpenEnds = new();
    public List<long> LoopElementIds = new();
    public List<long> OtherSystemElementIds = new();
    public List<List<long>> Rings = new();
    public List<long> RecirculationPipeIds = new();
    /// <summary>
    /// Starts out true, so it reads as reached unless something sets it to false.
    /// </summary>
    public bool StartReached = true;
    public List<FixtureNote> FixturesWithoutLoad = new(), FixturesWithoutTotal = new();
    public List<FixtureNote> ConnectorsWithoutValues = new(), FixturesNotSetUp = new();
    public List<FixtureNote> UnmatchedValues = new(), ConnectorsOnOtherSystem = new();
    public List<FixtureNote> UnreadParameters = new();
    public List<FixtureNote> UnconnectedFixtures = new();
    public List<FixtureNote> StandInsOutOfDate = new();
    public List<LinkedFixtureNote> LinkedWithoutStandIn = new();
    /// <summary>
    /// As a set, it records each fixture id once however many connectors lead to it.
    /// </summary>
    public HashSet<long> Fixtures = new();
    public class LinkedFixtureNote
    {
        /// <summary>
        /// A linked element is located by both the link instance and its id inside the linked
        /// model.
        /// </summary>
        public long LinkInstanceId;
        public string Link;
        public long LinkedElementId;
        public string Family, Type;
    }

    public class FixtureNote
    {
        public long ElementId;
        public string Family, Type;
        public string Connector;
        public string Name;
        public string SystemType;
        public string Parameter;
    }

    public List<long> VentEnds = new(), VentsWithoutEnd = new();
    public List<long> VentsNotSized = new();
    public List<long> SanitaryOpenAtTop = new();
}
