// Stand-in for the game's own classes that the plug-in reads: the camera effects, the graphics
// menu, the environment, the local player, its on-screen message and the version. The host sets
// their state; each does the little the plug-in relies on and nothing else.
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.PostProcessing;

public sealed class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    private BloomModel.Settings _bloomSettings;

    private void Awake()
    {
        instance = this;
        _bloomSettings = GetComponent<PostProcessingBehaviour>().profile.bloom.settings;
    }

    /// <summary>Writes the game's own bloom back: its settings and the menu's Bloom switch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplySettings()
    {
        var bloom = GetComponent<PostProcessingBehaviour>().profile.bloom;
        bloom.settings = _bloomSettings;
        bloom.enabled = GraphicsSettingsManager.Instance.ActiveSettings.m_bloom;
    }
}

public sealed class GraphicsSettingsManager : MonoBehaviour
{
    public static GraphicsSettingsManager Instance;
    public GraphicsSettings ActiveSettings = new GraphicsSettings();

    private void Awake()
    {
        Instance = this;
    }

    public sealed class GraphicsSettings
    {
        public bool m_bloom;
    }
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_sunHorizonTransitionH = 0.1f;
    public float m_sunHorizonTransitionL = 0.05f;
    /// <summary>0 is midnight, 0.5 noon.</summary>
    public float m_dayFraction = 0.5f;
    public bool m_wet, m_freezing;

    private void Awake()
    {
        instance = this;
    }

    public float GetDayFraction() => m_dayFraction;
    public static bool IsWet() => instance.m_wet;
    public static bool IsFreezing() => instance.m_freezing;
}

public class Character : MonoBehaviour
{
    public bool m_inInterior;

    public bool InInterior() => m_inInterior;
}

public sealed class Player : Character
{
    public static Player m_localPlayer;

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool playSound)
    {
        MessageHud.Output.WriteLine("[" + type + "] " + msg);
    }
}

public static class MessageHud
{
    /// <summary>Where the game shows its messages; the host points it at its own output.</summary>
    public static TextWriter Output { get; set; } = System.Console.Out;

    public enum MessageType { TopLeft }
}

public static class Version
{
    public static string GetVersionString(bool full) => "1.0.20";
}
