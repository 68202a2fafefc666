/*
 * Holds the application version as a compile-time constant; other assemblies that reference it
 * keep the old value until they are recompiled.
 */
namespace Dalvino.Valvidex.Local.Core
{
    public static class Consts
    {
        public const string AppVersion = "3.3.9";
    }
}
