/*
 * Holds one shared limit, the maximum length of an icon string.
 */
namespace Obsaria
{
    public static class GH_PluginInfo
    {
        public const int IconStringMaxLength = 3;
    }
}
