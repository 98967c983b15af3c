using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaTro.Tests
{
    /// <summary>
    /// One start of examples/Host in its own folder, with the plug-in, the stand-ins and the host
    /// loaded afresh as a new game process would, so no static state is carried between tests.
    /// Steps are the host's command lines, or actions run between them (such as a cfg edit).
    /// </summary>
    internal sealed class Session
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "fensatro-" + Guid.NewGuid().ToString("N"));
        public readonly AssemblyLoadContext Context = new Fresh();
        public string Output;
        public List<Dictionary<string, string>> Blooms;

        /// <param name="cfg">Text of the cfg file as the user left it before the start; null for none.</param>
        public Session(string cfg = null)
        {
            Directory.CreateDirectory(ConfigDir);
            if (cfg != null) File.WriteAllText(Cfg, cfg);
        }

        public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
        public string Cfg => Path.Combine(ConfigDir, "mivorio.bloom.cfg");

        public Session Run(params object[] steps)
        {
            var output = new StringWriter();
            var host = Context.LoadFromAssemblyName(new AssemblyName("Host")).GetType("Program");
            host.GetMethod("Run").Invoke(null, new object[] { new Script(steps), output, Dir });
            Output = output.ToString();
            Blooms = Output.Split('\n').Where(l => l.StartsWith("bloom ")).Select(Parse).ToList();
            return this;
        }

        /// <summary>Edits one value of the cfg file in place, as a user does in a text editor.</summary>
        public void Set(string section, string key, string value)
        {
            string[] lines = File.ReadAllLines(Cfg);
            string current = null;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("[")) current = lines[i];
                else if (current == "[" + section + "]" && lines[i].StartsWith(key + " =")) lines[i] = key + " = " + value;
            }
            File.WriteAllLines(Cfg, lines);
        }

        public static float F(Dictionary<string, string> bloom, string key) => float.Parse(bloom[key], CultureInfo.InvariantCulture);

        private static Dictionary<string, string> Parse(string line)
        {
            var values = new Dictionary<string, string>();
            foreach (string token in line.Trim().Split(' ').Skip(1))
            {
                int eq = token.IndexOf('=');
                if (eq < 0) values["size"] = token;
                else values[token.Substring(0, eq)] = token.Substring(eq + 1);
            }
            return values;
        }

        private sealed class Fresh : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name) =>
                name.Name == "Host" || name.Name == "FensaTro" || name.Name == "Stubs"
                    ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                    : null;
        }

        private sealed class Script : TextReader
        {
            private readonly Queue<object> _steps;

            public Script(object[] steps)
            {
                _steps = new Queue<object>(steps);
            }

            public override string ReadLine()
            {
                while (_steps.Count > 0)
                {
                    object step = _steps.Dequeue();
                    if (step is Action action) action();
                    else return (string)step;
                }
                return null;
            }
        }
    }
}
