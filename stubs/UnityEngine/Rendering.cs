// Stand-in for Unity's renderers, shaders, materials and textures (no renderer is rebuilt: a shader
// is its name, queue, passes and declared properties; a material holds values by property name).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Texture : Object
    {
    }

    public class Sprite : Object
    {
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4
    }

    public sealed class Shader : Object
    {
        private readonly List<(string name, ShaderPropertyType type)> m_properties;

        public Shader(string name, int renderQueue, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.renderQueue = renderQueue;
            m_properties = new List<(string, ShaderPropertyType)>(properties);
        }

        public bool isSupported { get; set; } = true;
        public int passCount { get; set; } = 1;
        public int renderQueue { get; private set; }

        public int GetPropertyCount()
        {
            return m_properties.Count;
        }

        public string GetPropertyName(int index)
        {
            return m_properties[index].name;
        }

        public ShaderPropertyType GetPropertyType(int index)
        {
            return m_properties[index].type;
        }

        internal bool Declares(string propertyName)
        {
            return m_properties.Exists(p => p.name == propertyName);
        }

        // The first loaded shader of that name, or null.
        public static Shader Find(string name)
        {
            foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (shader.name == name) return shader;
            }
            return null;
        }
    }

    public sealed class Material : Object
    {
        private int m_renderQueue = -1;
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> m_textureScales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> m_textureOffsets = new Dictionary<string, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        private Shader m_shader;

        // As in Unity, a new shader drops a custom queue: the material then uses the shader's own.
        public Shader shader
        {
            get { return m_shader; }
            set { m_shader = value; m_renderQueue = -1; }
        }

        // -1 means the shader's own queue, which is what is read back then.
        public int renderQueue
        {
            get { return m_renderQueue == -1 && shader != null ? shader.renderQueue : m_renderQueue; }
            set { m_renderQueue = value; }
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public bool doubleSidedGI { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];
        public bool enableInstancing { get; set; }

        public bool HasProperty(string propertyName)
        {
            return shader != null && shader.Declares(propertyName);
        }

        public float GetFloat(string propertyName) { return Get(m_floats, propertyName, 0f); }
        public void SetFloat(string propertyName, float value) { m_floats[propertyName] = value; }
        public Color GetColor(string propertyName) { return Get(m_colors, propertyName, default(Color)); }
        public void SetColor(string propertyName, Color value) { m_colors[propertyName] = value; }
        public Vector4 GetVector(string propertyName) { return Get(m_vectors, propertyName, default(Vector4)); }
        public void SetVector(string propertyName, Vector4 value) { m_vectors[propertyName] = value; }
        public Texture GetTexture(string propertyName) { return Get(m_textures, propertyName, null); }
        public void SetTexture(string propertyName, Texture value) { m_textures[propertyName] = value; }
        public Vector2 GetTextureScale(string propertyName) { return Get(m_textureScales, propertyName, new Vector2(1f, 1f)); }
        public void SetTextureScale(string propertyName, Vector2 value) { m_textureScales[propertyName] = value; }
        public Vector2 GetTextureOffset(string propertyName) { return Get(m_textureOffsets, propertyName, default(Vector2)); }
        public void SetTextureOffset(string propertyName, Vector2 value) { m_textureOffsets[propertyName] = value; }

        private static T Get<T>(Dictionary<string, T> values, string propertyName, T fallback)
        {
            T value;
            return values.TryGetValue(propertyName, out value) ? value : fallback;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture
    }
}
