// Stand-in of the plug-in's hidden-string table, which is missing from the source.
// It decodes nothing: each hidden string is a stable placeholder built from its arguments.
namespace MelveVo.Plugin.Marketplace.Cdon
{
    public static class StringTable
    {
        public static string Get(string prefix, int id) => prefix + id;
    }
}
