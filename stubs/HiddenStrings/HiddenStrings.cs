// Stand-in for the original build's hidden string tables. They hold no strings: every lookup
// throws NotSupportedException naming the index, so the jobs that need one end there.
using System;

namespace Strings
{
    public static class StringTable
    {
        public static string Get(int index)
        {
            throw new NotSupportedException("Hidden string " + index + " of Strings.StringTable is not available in this build.");
        }
    }
}

namespace StringResources
{
    public static class StringTable
    {
        public static string Get(int index)
        {
            throw new NotSupportedException("Hidden string " + index + " of StringResources is not available in this build.");
        }
    }
}
