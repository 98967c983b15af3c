// Stand-in for the Unity engine: objects and components, the camera, textures (decoded by the real
// package StbImageSharp), math, time, keys and the immediate-mode GUI. It renders nothing; the host
// moves time, holds keys and clicks buttons. Only the members that the plug-in, the other stand-ins
// and the host call.
using System;
using System.Collections.Generic;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        /// <summary>As in the engine, a destroyed object counts as null.</summary>
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => (!a && !b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            // Takes effect at once and sends OnDestroy right away; Unity defers destruction to the
            // end of the current frame.
            if (!obj) return;
            if (obj is GameObject go)
            {
                go.SendMessage("OnDestroy");
                foreach (var component in go.Components) component._destroyed = true;
            }
            obj._destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in Components)
                if (component is T found) return found;
            return null;
        }

        /// <summary>Calls the named method, such as LateUpdate, on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in Components.ToArray()) Call(component, methodName);
        }

        private static void Call(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A component without the method is skipped silently; Unity's SendMessage by default
            // logs an error when nothing receives the message.
            method?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Camera : Component
    {
        /// <summary>
        /// Settable here so the host can choose the main camera and its size; in Unity,
        /// Camera.main, pixelWidth and pixelHeight are read-only.
        /// </summary>
        public static Camera main { get; set; }
        public int pixelWidth { get; set; }
        public int pixelHeight { get; set; }
        public bool allowHDR { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG; on success the texture takes the image's size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            bool pngOrJpg = data.Length > 2 && ((data[0] == 0x89 && data[1] == 'P') || (data[0] == 0xFF && data[1] == 0xD8));
            if (!pngOrJpg) return false;
            try
            {
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Math.Sign(target - current) * maxDelta;
        }

        /// <summary>The sRGB transfer curve.</summary>
        public static float LinearToGammaSpace(float value) =>
            value <= 0.0031308f ? value * 12.92f : 1.055f * Pow(value, 1f / 2.4f) - 0.055f;

        public static float GammaToLinearSpace(float value) =>
            value <= 0.04045f ? value / 12.92f : Pow((value + 0.055f) / 1.055f, 2.4f);
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>One frame of the host: every clock moves by the frame's length.</summary>
        public static void Advance(float deltaTime)
        {
            unscaledDeltaTime = deltaTime;
            unscaledTime += deltaTime;
            realtimeSinceStartup += deltaTime;
        }
    }

    public static class Input
    {
        /// <summary>The keys that the host holds down for this frame.</summary>
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        /// <summary>
        /// True on every frame the key is held, unlike Unity, where GetKeyDown is true only on the
        /// frame the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key);
    }

    public enum KeyCode { B, N, LeftShift }
    public enum ColorSpace { Linear }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear here; in Unity it follows the project's colour space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    /// <summary>Nothing is drawn, so a colour keeps no channels.</summary>
    public struct Color
    {
        public Color(float r, float g, float b)
        {
        }
    }

    public static class GUI
    {
        public static Color backgroundColor { get; set; }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        /// <summary>Set by the host for one draw: the next button drawn counts as clicked.</summary>
        public static bool Clicked { get; set; }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            bool clicked = Clicked;
            Clicked = false;
            return clicked;
        }

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public sealed class Sprite : Object
    {
    }
}
