using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZallaNix.PipeSizing;

namespace ZallaNix
{
    /// <summary>
    /// One pipe's AQUA|AERO data
    /// </summary>
    public static class PipeInfo
    {
        private const string Sizing = "pipeSizing";

        /// <summary>
        /// Read the pipe's sizing data
        /// </summary>
        public static PipeSizingPipeData ReadSizing(Element pipe) => PipeSizingPipeData.FromJson(InfoStorage.ReadSection(pipe, Sizing));

        /// <summary>
        /// Write the pipe's sizing data; empty data removes the section
        /// </summary>
        public static void WriteSizing(Element pipe, PipeSizingPipeData data) => InfoStorage.WriteSection(pipe, Sizing, data is null || data.IsEmpty ? null : data.ToJson());

        /// <summary>
        /// The pipes connected to one sizing table
        /// </summary>
        public static List<Pipe> UsingTable(Document doc, string tableId)
        {
            List<Pipe> pipes = new List<Pipe>();
            foreach (Pipe candidate in InfoStorage.ElementsWithInfo<Pipe>(doc))
            {
                string json = InfoStorage.ReadSection(candidate, Sizing);
                if (json is object && PipeSizingPipeData.FromJson(json).SizingTableId == tableId)
                {
                    pipes.Add(candidate);
                }
            }
            return pipes;
        }
    }
}
