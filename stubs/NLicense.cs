// Stand-in for the maker's licence check, which can't be had here: it always refuses.
// No key, setting or switch passes it.
namespace MIROVIA.Core
{
    public static class NLicense
    {
        public static bool Active() => false;
    }
}
