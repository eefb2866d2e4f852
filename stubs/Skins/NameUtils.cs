// Replacement for the Skins plugin's name helper (the plugin can't be had here), written from the
// compat plug-in's calls.
namespace Skins.Utils
{
    public static class NameUtils
    {
        /// <summary>The name without the engine's " (Instance)" and "(Clone)" marks.</summary>
        public static string GetCleanName(string name) =>
            name.Replace(" (Instance)", string.Empty).Replace("(Clone)", string.Empty).Trim();
    }
}
