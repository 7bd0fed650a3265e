// Stand-in for LocalizationManager (blaxxun's translation loader): reads the calling plugin's embedded
// English.yml and adds each word to the game's Localization.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load() => Load(Assembly.GetCallingAssembly());

        static void Load(Assembly plugin)
        {
            string? resource = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".English.yml"));
            if (resource == null) return;
            using var reader = new StreamReader(plugin.GetManifestResourceStream(resource)!);
            var words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader);
            foreach (var word in words ?? new Dictionary<string, string>())
                Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}
