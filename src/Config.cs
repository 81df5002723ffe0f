/*
 * Holds the runtime library's file name as one shared compile-time constant.
 */
namespace Obsaria
{
    public static class Config
    {
        public const string DLL_NAME = "ObsariaRuntime.dll";
    }
}
