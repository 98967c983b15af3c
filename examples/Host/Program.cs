// The start: does the loader's, the engine's and the game's part for the plug-in, and no more. It
// builds the scene, loads the plug-in as the loader does, then runs one command a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FensaTro;
using UnityEngine;
using UnityEngine.PostProcessing;

public static class Program
{
    private const string Usage = "Uso: frames N | key TECLA... | time D | wet on|off | freezing on|off | interior on|off | " +
        "menubloom on|off | resolution W H | apply | click CLAVE | quit";

    /// <summary>
    /// Runs the host on the console, with the working directory as the root under which
    /// BepInEx/config is made.
    /// </summary>
    public static void Main() => Run(Console.In, Console.Out, Directory.GetCurrentDirectory());

    public static void Run(TextReader input, TextWriter output, string root)
    {
        ManualLogSource.Output = output;
        MessageHud.Output = output;
        // Has to be set before the plug-in is added: its base constructor builds the cfg path from
        // this folder and the plug-in's GUID, and reads any file already there.
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");

        var cameraObject = new GameObject("Main Camera");
        var camera = cameraObject.AddComponent<Camera>();
        camera.pixelWidth = 1920;
        camera.pixelHeight = 1080;
        Camera.main = camera;
        var vanilla = new BloomModel.Settings();
        vanilla.bloom = new BloomModel.BloomSettings { intensity = 0.3f, threshold = 0.7f, softKnee = 0.7f, radius = 5f, antiFlicker = true };
        vanilla.lensDirt = new BloomModel.LensDirtSettings
        {
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "LensDirt" },
            intensity = 10.4f
        };
        var bloom = new BloomModel { enabled = true, settings = vanilla };
        cameraObject.AddComponent<PostProcessingBehaviour>().profile = new PostProcessingProfile { name = "Camera", bloom = bloom };
        // Added after the post-processing behaviour and its profile, because AddComponent calls
        // Awake at once and the CameraEffects Awake keeps the profile's bloom settings as the
        // game's own; added earlier, it would find no behaviour.
        cameraObject.AddComponent<CameraEffects>();
        var graphics = new GameObject("GraphicsSettingsManager").AddComponent<GraphicsSettingsManager>();
        graphics.ActiveSettings.m_bloom = true;
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

        var loader = new GameObject("BepInEx_Manager");
        // Added once every other object of the scene exists; AddComponent runs its Awake here, and
        // only this object gets LateUpdate in Frame.
        var plugin = loader.AddComponent<FensaTroPlugin>();

        string line;
        while ((line = input.ReadLine()) != null && line.Trim() != "quit")
        {
            // A null separator array splits on white space; an empty line gives no arguments, so
            // args[0] throws IndexOutOfRangeException and the usage text is printed.
            string[] args = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (args[0])
                {
                    case "frames":
                        // A count of zero or less runs no frame but still prints the state.
                        for (int i = int.Parse(args[1]); i > 0; i--) Frame(loader);
                        break;
                    case "key":
                        // Key names are parsed ignoring case; the keys stay held for exactly one
                        // frame, which the stubbed Input reports as pressed, and are then
                        // released.
                        foreach (string key in args.Skip(1)) Input.Held.Add((KeyCode)Enum.Parse(typeof(KeyCode), key, true));
                        Frame(loader);
                        Input.Held.Clear();
                        break;
                    case "time": env.m_dayFraction = float.Parse(args[1], CultureInfo.InvariantCulture); break;
                    case "wet": env.m_wet = On(args[1]); break;
                    case "freezing": env.m_freezing = On(args[1]); break;
                    case "interior": Player.m_localPlayer.m_inInterior = On(args[1]); break;
                    case "menubloom": graphics.ActiveSettings.m_bloom = On(args[1]); break;
                    case "resolution":
                        camera.pixelWidth = int.Parse(args[1]);
                        camera.pixelHeight = int.Parse(args[2]);
                        break;
                    case "apply": CameraEffects.instance.ApplySettings(); break;
                    case "click": Click(plugin.Config, args[1]); break;
                    default: throw new FormatException();
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is OverflowException)
            {
                output.WriteLine(Usage);
                continue;
            }
            output.WriteLine(Describe(bloom));
        }

        // Destroying the loader sends OnDestroy to the plug-in before the last state line, so that
        // line shows what the plug-in leaves behind when it is unloaded.
        UnityEngine.Object.Destroy(loader);
        output.WriteLine(Describe(bloom));
    }

    /// <summary>One frame at 60 a second of real time.</summary>
    private static void Frame(GameObject loader)
    {
        // Moves the stubbed clocks by 1/60 s, then sends LateUpdate only to the loader's
        // components; the sleep of 1000 / 60 = 16 ms (integer division) lets wall-clock time pass
        // as well.
        Time.Advance(1f / 60f);
        loader.SendMessage("LateUpdate");
        Thread.Sleep(1000 / 60);
    }

    /// <summary>
    /// Only the exact lowercase words are accepted; anything else, such as "On", throws and prints
    /// the usage.
    /// </summary>
    private static bool On(string value) => value == "on" ? true : value == "off" ? false : throw new FormatException();

    /// <summary>As the F1 config window does: draws the entry's custom drawer, its button clicked.</summary>
    private static void Click(ConfigFile config, string key)
    {
        // Looks in every section for entries with this key. The first tag with a public
        // CustomDrawer field holding an Action<ConfigEntryBase> is called once with
        // GUILayout.Clicked set, so the first button it draws reports a click. Finding no such
        // drawer throws ArgumentException, which the loop prints as usage.
        foreach (var definition in config.Keys.Where(d => d.Key == key))
        {
            var entry = config[definition];
            foreach (object tag in entry.Description.Tags)
            {
                if (tag?.GetType().GetField("CustomDrawer")?.GetValue(tag) is Action<ConfigEntryBase> draw)
                {
                    GUILayout.Clicked = true;
                    draw(entry);
                    return;
                }
            }
        }
        throw new ArgumentException(key);
    }

    private static string Describe(BloomModel model)
    {
        // Numbers use the invariant culture and at most four decimals without trailing zeros, so
        // 0.40 prints as 0.4 and 2.3570 as 2.357; the texture size prints as width x height, such
        // as 2x2.
        var b = model.settings.bloom;
        var dirt = model.settings.lensDirt;
        return string.Format(CultureInfo.InvariantCulture,
            "bloom enabled={0} intensity={1:0.####} threshold={2:0.####} softKnee={3:0.####} radius={4:0.####} " +
            "antiFlicker={5} dirt={6:0.####} dirtTexture={7} {8}x{9}",
            model.enabled, b.intensity, b.threshold, b.softKnee, b.radius, b.antiFlicker, dirt.intensity,
            dirt.texture.name, dirt.texture.width, dirt.texture.height);
    }
}
