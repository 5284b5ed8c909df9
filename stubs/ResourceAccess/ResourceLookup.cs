// Stand-in for the obfuscator's string table (ResourceAccess.ResourceLookup), which is not part of
// this source. It recovers nothing: each id gives a name made from the id.
namespace ResourceAccess
{
    internal static class ResourceLookup
    {
        public static string GetString(int id)
        {
            return "SydeDex.ResourceLookup." + id;
        }
    }
}
