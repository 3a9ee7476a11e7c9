/*
 * Holds string constants named for the two shells, matching Shell0 and Shell1 in IShellService.
 */
namespace Infrastructure
{
    public static class RegionDefines
    {
        public const string Shell0 = "Shell0";
        public const string Shell1 = "Shell1";
    }
}
