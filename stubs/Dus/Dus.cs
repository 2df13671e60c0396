// Stand-in for the maker's assert helper Ixvera.Proglibs.Dus, which can't be had.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Fatal(message);
            }
        }

        public static void Fatal(string message)
        {
            throw new InvalidOperationException(message);
        }
    }
}
