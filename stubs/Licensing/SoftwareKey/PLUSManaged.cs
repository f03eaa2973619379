// Stand-in for the PLUSManaged namespace of the Protection PLUS managed library (PLUSManaged.dll): one MCP tool
// imports it and calls nothing in it.
namespace PLUSManaged
{
    internal static class NamespaceImported
    {
    }
}
