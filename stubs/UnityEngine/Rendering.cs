// Stand-in of the Unity engine for the ChurchGlass mod: renderers, materials, shaders, lights and cameras (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        /// <summary>
        /// ShadowsOnly is 1 in this stub, unlike Unity, where On and TwoSided come before it and it
        /// is 3. A mode cast to or from an int therefore gets a different value here.
        /// </summary>
        ShadowsOnly
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        internal Material[] m_materials = new Material[0];

        // Only carried: nothing is drawn.
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;

        /// <summary>Sets the first material.</summary>
        public Material sharedMaterial
        {
            // This property can only be set in this stub, unlike Unity, where sharedMaterial can
            // also be read and returns the first material.
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        private Mesh m_mesh;

        public Mesh sharedMesh
        {
            get { return m_mesh; }
            set { m_mesh = value; }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_registry = new Dictionary<string, Shader>();

        internal readonly HashSet<int> m_properties = new HashSet<int>();

        /// <summary>The queue materials of this shader use unless they set their own.</summary>
        internal int renderQueue = 2000;

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>Makes a shader known to Find (used by the game's stand-in), with its property names.</summary>
        public static Shader Register(string name, int renderQueue, params string[] propertyNames)
        {
            if (!s_registry.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                s_registry[name] = shader;
            }
            shader.renderQueue = renderQueue;
            foreach (string p in propertyNames)
            {
                shader.m_properties.Add(PropertyToID(p));
            }
            return shader;
        }

        public static Shader Find(string name)
        {
            return name != null && s_registry.TryGetValue(name, out Shader shader) && shader != null ? shader : null;
        }

        /// <summary>A stable id per property name, shared by all shaders and materials.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
            }
            return id;
        }

        internal bool Has(int id)
        {
            return m_properties.Contains(id);
        }

        internal override Object CloneAsset()
        {
            return this;
        }
    }

    /// <summary>Property values by id; HasProperty answers from the shader's property list.</summary>
    public class Material : Object
    {
        private Shader m_shader;
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        private int m_renderQueue = -1;

        private static readonly int s_color = Shader.PropertyToID("_Color");
        private static readonly int s_mainTex = Shader.PropertyToID("_MainTex");

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            hideFlags = source.hideFlags;
            CopyPropertiesFromMaterial(source);
        }

        private void CopyPropertiesFromMaterial(Material mat)
        {
            m_values.Clear();
            foreach (KeyValuePair<int, object> p in mat.m_values)
            {
                m_values[p.Key] = p.Value;
            }
            m_renderQueue = mat.m_renderQueue;
        }

        public Shader shader
        {
            get { return m_shader; }
        }

        /// <summary>-1 (the default) means the shader's queue.</summary>
        public int renderQueue
        {
            get { return m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.renderQueue : 2000; }
            set { m_renderQueue = value; }
        }

        /// <summary>Nothing turns keywords on, so there are none.</summary>
        public string[] shaderKeywords
        {
            get { return new string[0]; }
        }

        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        public bool HasProperty(int nameID)
        {
            return m_shader != null && m_shader.Has(nameID);
        }

        public Color color
        {
            get { return Get(s_color, Color.white); }
            set { SetColor(s_color, value); }
        }

        public Texture mainTexture
        {
            get
            {
                // A destroyed texture reads as none.
                Texture t = Get<Texture>(s_mainTex, null);
                return t != null ? t : null;
            }
            set { SetTexture(s_mainTex, value); }
        }

        private T Get<T>(int id, T fallback)
        {
            return m_values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        }

        // Colours never set read as white (the usual shader default); floats as 0, textures as none.
        public Color GetColor(string name) { return Get(Shader.PropertyToID(name), Color.white); }
        public void SetColor(int nameID, Color value) { m_values[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }

        public float GetFloat(string name) { return Get(Shader.PropertyToID(name), 0f); }
        public void SetFloat(int nameID, float value) { m_values[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }

        public void SetTexture(int nameID, Texture value) { m_values[nameID] = value; }

        internal override Object CloneAsset()
        {
            return new Material(this);
        }
    }

    public enum LightType
    {
        Spot,
        Directional
    }

    public enum LightShadows
    {
        None
    }

    public enum LightRenderMode
    {
        ForcePixel
    }

    /// <summary>Only carries its values: the mod and the game stand-in set the type, range, angle and mode they need.</summary>
    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range;
        public float spotAngle;
        public LightShadows shadows;
        public Texture cookie;
        public LightRenderMode renderMode;
    }

    public enum RenderingPath
    {
        /// <summary>
        /// UsePlayerSettings is 0 in this stub, unlike Unity, where it is -1. Forward is 1 in both.
        /// </summary>
        UsePlayerSettings,
        Forward
    }

    public enum ColorSpace
    {
        Linear
    }

    public static class QualitySettings
    {
        public static int pixelLightCount = 4;
        public static float shadowDistance = 150f;
        public static ColorSpace activeColorSpace = ColorSpace.Linear;
    }

    /// <summary>Nothing is drawn, so no screenshot file is written.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public bool allowHDR = true;

        /// <summary>The path used: the player setting (forward) unless the camera names one.</summary>
        public RenderingPath actualRenderingPath
        {
            get { return renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath; }
        }

        /// <summary>The enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera")); }
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
    }
}
