// Stand-in for the rest of Unity's engine core that the parts use (UnityEngine, UnityEngine.Events,
// UnityEngine.Rendering, UnityEngine.Scripting): Debug, Application, attributes, events, cameras,
// renderers, materials, shaders and textures. Plain: nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Debug calls print to the console and then raise Application.logMessageReceived; most other
    /// members only hold values set on them.
    /// </summary>
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Always true here, while Unity gives false in edit mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor { get; set; }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? condition : $"{type}: {condition}");
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Raise(message?.ToString(), "", LogType.Log);
        public static void LogWarning(object message) => Application.Raise(message?.ToString(), "", LogType.Warning);
        public static void LogError(object message) => Application.Raise(message?.ToString(), "", LogType.Error);
        public static void LogException(Exception exception) => Application.Raise(exception.Message, exception.StackTrace, LogType.Exception);
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is dropped, and Player.LoadScene runs every such method after the scene's
        /// Awake and OnEnable, while Unity runs BeforeSceneLoad methods before the scene loads.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) { }
    }

    public class HideInInspector : Attribute { }
    public class DisallowMultipleComponent : Attribute { }
    public class ExecuteInEditMode : Attribute { }
    public class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public RenderTexture targetTexture { get; set; }
    }

    public class Renderer : Behaviour
    {
        public Material material { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class Texture : Object { }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
        public bool Create() => true;
    }

    public class Shader : Object
    {
        static readonly Regex s_Declaration = new Regex("Shader\\s+\"([^\"]+)\"");

        /// <summary>Finds a shader that the build output holds, by the name its file declares; else null.</summary>
        public static Shader Find(string name)
        {
            // Reads every .shader file under the program's folder, while Unity looks only among
            // shaders that are loaded or included in the build.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.shader", SearchOption.AllDirectories))
                if (s_Declaration.Match(File.ReadAllText(file)).Groups[1].Value == name)
                    return new Shader { name = name };
            return null;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            if (shader is null)
                throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        readonly List<Action<T0>> _listeners = new List<Action<T0>>();
        public void AddListener(Action<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in _listeners.ToArray()) call(arg0); }
    }

    public class UnityEvent<T0, T1>
    {
        readonly List<Action<T0, T1>> _listeners = new List<Action<T0, T1>>();
        public void AddListener(Action<T0, T1> call) => _listeners.Add(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (var call in _listeners.ToArray()) call(arg0, arg1); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
}

namespace UnityEngine.Scripting
{
    // Only so that the namespace that the parts import exists.
    public class PreserveAttribute : System.Attribute { }
}

namespace UnityTemplateProjects
{
    // Stand-in for the Unity project template's free-fly camera script, which SOLVEREN_URPSettings disables.
    public class SimpleCameraController : UnityEngine.MonoBehaviour { }
}
