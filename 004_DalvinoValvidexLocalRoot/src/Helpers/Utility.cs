/*
 * Exposes the file location of the assembly that contains this helper class.
 */
using System.Reflection;

namespace Dalvino.Valvidex.Local.Root.Helpers
{
    public static class Utility
    {
        public static string GetExecutingAssemblyLocation()
        {
            return Assembly.GetExecutingAssembly().Location;
        }
    }
}
