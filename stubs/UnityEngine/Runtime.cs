// Stand-in for Unity's runtime services that the scripts call: Debug (stdout and Player.log), Application,
// PlayerPrefs, Screen, Input, maths and colour types, audio (no sound device: Play prints), camera,
// canvas, textures, attributes and SceneManager. Written from the scripts' calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// LogError writes the same way Log does, with no error marking, unlike Unity, whose
        /// LogError logs the message as an error.
        /// </summary>
        private static readonly object s_Lock = new object();
        private static StreamWriter s_Log;

        internal static void Open(string folder)
        {
            lock (s_Lock)
            {
                s_Log?.Dispose();
                var path = Path.Combine(folder, "Player.log");
                if (File.Exists(path))
                {
                    File.Copy(path, Path.Combine(folder, "Player-prev.log"), true);
                }

                s_Log = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
        }

        public static void Log(object message) => Write(message?.ToString() ?? "Null");

        public static void LogError(object message) => Write(message?.ToString() ?? "Null");

        public static void LogException(Exception exception) => Write(exception?.ToString());

        private static void Write(string line)
        {
            lock (s_Lock)
            {
                Console.WriteLine(line);
                s_Log?.WriteLine(line);
            }
        }
    }

    public static class Application
    {
        public static string version { get; private set; } = "1.0.0";

        public static string persistentDataPath { get; private set; }

        /// <summary>
        /// isPlaying is always true in this stub, unlike Unity, where it is false in the editor
        /// outside play mode.
        /// </summary>
        public static bool isPlaying => true;

        internal static void Start(string product, string productVersion)
        {
            version = productVersion;
            var home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            persistentDataPath = Path.Combine(home, ".config", "unity3d", "DorvoRix", product);
            Directory.CreateDirectory(persistentDataPath);
            Debug.Open(persistentDataPath);
            PlayerPrefs.Load();
        }

        /// <summary>
        /// OpenURL only prints the address, unlike Unity, which opens it in the system's browser or
        /// handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("Application.OpenURL: " + url);
    }

    // Kept as "key<TAB>value" lines in persistentDataPath/prefs.
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> s_Values = new Dictionary<string, string>();

        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        internal static void Load()
        {
            s_Values.Clear();
            if (File.Exists(FilePath))
            {
                foreach (var parts in File.ReadAllLines(FilePath).Select(l => l.Split('\t')).Where(p => p.Length == 2))
                {
                    s_Values[parts[0]] = parts[1];
                }
            }
        }

        public static float GetFloat(string key, float defaultValue) => s_Values.TryGetValue(key, out var v) ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        public static int GetInt(string key, int defaultValue) => s_Values.TryGetValue(key, out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        public static void SetFloat(string key, float value) => s_Values[key] = value.ToString(CultureInfo.InvariantCulture);

        public static void SetInt(string key, int value) => s_Values[key] = value.ToString(CultureInfo.InvariantCulture);

        public static void Save() => File.WriteAllLines(FilePath, s_Values.Select(p => p.Key + "\t" + p.Value));
    }

    public static class Screen
    {
        public static int width { get; private set; } = 450;

        public static int height { get; private set; } = 580;

        /// <summary>
        /// The fullscreen argument is ignored in this stub, unlike Unity, which also switches
        /// fullscreen mode; only the stored width and height change.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.s_KeysDown.Contains(key);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Sin(float f) => (float)Math.Sin(f);

        public static float Cos(float f) => (float)Math.Cos(f);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color blue => new Color(0, 0, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);

        public override string ToString()
        {
            // The five named colours print as their names, unlike Unity, whose Color.ToString
            // always prints RGBA numbers.
            var names = new Dictionary<Color, string> { { red, "red" }, { green, "green" }, { blue, "blue" }, { black, "black" }, { white, "white" } };
            return names.TryGetValue(this, out var name) ? name : $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => $"({x}, {y})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SpaceAttribute : Attribute
    {
    }

    // A blank placeholder: the project's art and sounds are not part of these scripts.
    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1;

        public AudioClip clip { get; set; }

        /// <summary>
        /// Play only logs the clip name and volume, since there is no sound device, unlike Unity,
        /// which starts playing the clip.
        /// </summary>
        public void Play() => Debug.Log($"AudioSource: playing {clip?.name} at volume {volume}");

        /// <summary>
        /// Stop does nothing in this stub, unlike Unity, which halts the playing clip.
        /// </summary>
        public void Stop()
        {
        }
    }

    public sealed class Camera : Behaviour
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }
    }

    public sealed class Texture2D : Object
    {
        public int width { get; set; }

        public int height { get; set; }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored, and the sprite only takes the texture's name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    // Loads and unloads happen at the start of the next frame, as in Unity.
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Engine.QueueSceneOperation(() => Engine.LoadScene(sceneName));

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var operation = new AsyncOperation();
            Engine.QueueSceneOperation(() => Engine.LoadScene(sceneName, mode == LoadSceneMode.Additive, operation));
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var operation = new AsyncOperation();
            Engine.QueueSceneOperation(() => Engine.UnloadScene(sceneName, operation));
            return operation;
        }
    }
}
