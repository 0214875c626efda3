/*
 * Defines a static Log method that accepts text and performs no action.
 */
using System.Net.Http.Headers;

namespace SolveDor
{
    class DBG
    {
        public static void Log(string t)
        {
        }
    }
}
