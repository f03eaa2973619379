using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.PipeSizing;

namespace ZallaNix
{
    /// <summary>
    /// One fixture's AQUA|AERO data
    /// </summary>
    public static class FixtureInfo
    {
        // The two sections that can live on a stand-in
        private const string LinkedFixture = "linkedFixture";
        /// <summary>
        /// Stored on the instance, apart from its family's section of the same name. Unlike the
        /// linked fixture data, empty loads are never written: the section is removed, and the
        /// whole entity goes once no other section remains.
        /// </summary>
        private const string ConnectorLoads = "connectorLoads";

        /// <summary>
        /// Read the linked fixture data
        /// </summary>
        public static LinkedFixtureData ReadLinkedFixture(Element standIn) { string json = InfoStorage.ReadSection(standIn, LinkedFixture); return json is null ? null : LinkedFixtureData.FromJson(json); }

        /// <summary>
        /// Write the linked fixture data
        /// </summary>
        public static void WriteLinkedFixture(Element standIn, LinkedFixtureData data) => InfoStorage.WriteSection(standIn, LinkedFixture, data?.ToJson());

        /// <summary>
        /// The stand-ins that carry linked fixture data
        /// </summary>
        public static List<FamilyInstance> LinkedStandIns(Document doc) => InfoStorage.ElementsWithInfo<FamilyInstance>(doc).Where(f => InfoStorage.ReadSection(f, LinkedFixture) != null).ToList();

        /// <summary>
        /// Read the connector loads of a fixture
        /// </summary>
        public static ConnectorLoadsInstanceData ReadConnectorLoads(Element fixture) { string json = InfoStorage.ReadSection(fixture, ConnectorLoads); return json is null ? null : ConnectorLoadsInstanceData.FromJson(json); }

        /// <summary>
        /// Write the loads on the fixture; empty loads remove the section
        /// </summary>
        public static void WriteConnectorLoads(Element fixture, ConnectorLoadsInstanceData data) => InfoStorage.WriteSection(fixture, ConnectorLoads, data is null || data.IsEmpty ? null : data.ToJson());
    }
}
