// Stand-in for the Unity engine, not the engine: cameras, textures, renderers, canvases and scenes.
// Camera.Render draws nothing; it records on its target texture what it would draw.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering, canvas and scene types, mostly as properties that only hold
    /// their values.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum RenderTextureFormat { ARGB32 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public class Material : Object
    {
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public class Font : Object
    {
    }

    public static class Resources
    {
        /// <summary>
        /// Any path gives a new empty object named after it, unlike Unity, which loads a built-in
        /// asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public struct LayerMask
    {
        private static readonly string[] BuiltinLayers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public static int NameToLayer(string layerName) => Array.IndexOf(BuiltinLayers, layerName);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public sealed class RenderTexture : Texture
    {
        private bool _created;

        /// <summary>
        /// Depth and format are ignored here, while Unity uses them to set up the texture's
        /// buffers.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; }

        public int antiAliasing { get; set; }

        public bool Create() => _created = true;

        public void Release() => _created = false;

        public bool IsCreated() => _created;

        // What the renders into this texture would have drawn; the stand-in's own record.
        public int RenderCount { get; private set; }

        public Vector3 LastViewPosition { get; private set; }

        public CameraClearFlags LastClearFlags { get; private set; }

        public List<string> LastDrawn { get; private set; } = new List<string>();

        internal void Record(Camera camera, List<string> drawn)
        {
            RenderCount++;
            LastViewPosition = camera.transform.position;
            LastClearFlags = camera.clearFlags;
            LastDrawn = drawn;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.enabled);

        public RenderTexture targetTexture { get; set; }

        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int cullingMask { get; set; } = -1;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; }

        public float nearClipPlane { get; set; } = 0.3f;

        public bool useOcclusionCulling { get; set; } = true;

        public bool allowMSAA { get; set; } = true;

        /// <summary>
        /// Records on the target texture the names of the renderers it would draw: enabled, active
        /// and on a layer in the culling mask. The target becomes the active texture.
        /// </summary>
        public void Render()
        {
            // With no target this stub does nothing, unlike Unity, which then renders to the
            // screen.
            if (targetTexture == null)
            {
                return;
            }

            RenderTexture.active = targetTexture;
            targetTexture.Record(this, FindObjectsOfType<Renderer>()
                .Where(renderer => renderer.enabled && (cullingMask & (1 << renderer.gameObject.layer)) != 0)
                .Select(renderer => renderer.name).ToList());
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        public Camera worldCamera { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "SampleScene" };

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad and makes the scene active.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject root in GameObject.Live.Where(g => g.transform.parent == null && !g.Kept).ToArray())
            {
                Object.Destroy(root);
            }
            _active = new Scene { name = sceneName };
        }
    }
}
