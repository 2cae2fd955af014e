using System;
using System.Collections.Generic;
using System.IO;
using VeltaNo.StudioTool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeltaNo.StudioTool.Tests {
    /// <summary>
    /// Every test class derives from this, so the config and data folders point into a temporary
    /// folder before StudioConfig and StudioControl read them once.
    /// </summary>
    public abstract class Scratch {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "veltano-tests-" + Guid.NewGuid().ToString("N"));
        protected static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        static Scratch() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config")); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data")); }
        /// <summary>
        /// A copy of the stand-in's starting state, changed by edit before it is written.
        /// </summary>
        protected static string Config(Action<Dictionary<string, object>> edit = null) {
            var root = StudioConfig.Parse(File.ReadAllText(Path.Combine(Here, "services.json"))); if (edit != null) edit(root);
            var path = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".json"); Directory.CreateDirectory(Root); File.WriteAllText(path, StudioConfig.Json(root)); return path;
        }
        protected static Dictionary<string, object> Entry(string path, string scene, string entry) { return StudioConfig.Source(StudioConfig.Parse(File.ReadAllText(path)), scene, entry); }
        protected static object At(object value, string dotted) { foreach (var key in dotted.Split('.')) value = StudioConfig.Get(value, key); return value; }
        protected static double Num(object value, string dotted) { return StudioConfig.Num(At(value, dotted), double.NaN); }
    }
}
