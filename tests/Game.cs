using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using Xunit;

// Harmony patches and the plug-in's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The example game started in a temporary folder through the example's own start code, its log captured.</summary>
    public sealed class Game : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mistlands-" + Guid.NewGuid().ToString("N"));
        public readonly Host Host;
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new();

        public Game(string config = null, bool server = true, int port = 0, bool vanilla = false)
        {
            Directory.CreateDirectory(ConfigDir);
            if (config != null)
                File.WriteAllText(ConfigFile, config);
            Console.SetOut(log);
            Host = Host.Start(Dir, server, port, vanilla);
        }

        public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
        public string ConfigFile => Path.Combine(ConfigDir, "lanvara.mistlandscontrol.cfg");
        public string Log => log.ToString();

        public string Run(params string[] commands)
        {
            var output = new StringWriter();
            foreach (string command in commands)
                Host.Execute(command, output);
            return output.ToString();
        }

        /// <summary>Edits the saved .cfg as a user would: one key's value replaced.</summary>
        public void Edit(string key, string value)
        {
            string[] lines = File.ReadAllLines(ConfigFile);
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + " ="))
                    lines[i] = key + " = " + value;
            File.WriteAllLines(ConfigFile, lines);
            File.SetLastWriteTimeUtc(ConfigFile, DateTime.UtcNow.AddSeconds(5));
        }

        /// <summary>The Harmony ids that patch the method.</summary>
        public static string[] Owners(Type type, string method) =>
            Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.ToArray() ?? new string[0];

        public void Dispose()
        {
            Host.Stop();
            Console.SetOut(console);
            Directory.Delete(Dir, true);
        }
    }
}
