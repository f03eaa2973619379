using Autodesk.Revit.DB;
using ZallaNix.PipeSizing;

namespace ZallaNix
{
    /// <summary>
    /// One family's AQUA|AERO data
    /// </summary>
    public static class FamilyInfo
    {
        /// <summary>
        /// Stored on the family element and read as ConnectorLoadsData; a fixture instance keeps
        /// its own section of the same name.
        /// </summary>
        private const string ConnectorLoads = "connectorLoads";

        /// <summary>
        /// Read the connector loads of a family
        /// </summary>
        public static ConnectorLoadsData ReadConnectorLoads(Family family) { string json = family is null ? null : InfoStorage.ReadSection(family, ConnectorLoads); return json is null ? null : ConnectorLoadsData.FromJson(json); }

        /// <summary>
        /// Write the loads on the family
        /// </summary>
        public static void WriteConnectorLoads(Family family, ConnectorLoadsData data) => InfoStorage.WriteSection(family, ConnectorLoads, data.ToJson());
    }
}
