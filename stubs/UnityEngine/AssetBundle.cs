// Stand-in for Unity's AssetBundle. The real bundle is art that is not in this repository; this one
// reads the plain-text placeholder (src/ElriVan/Assets/pelrovan), one asset a line:
//   shader <name> <renderQueue> <property>:<ShaderPropertyType>...
//   material <name> <shader> <property>=<float, or r,g,b,a for a Color or Vector>...
//   prefab <asset path> <component type>[=<material>,<material> for a Renderer]...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        // Asset paths match regardless of case, as in Unity. A prefab maps to null until it is read.
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Material> m_materials = new Dictionary<string, Material>();
        // As in Unity, the bundle does not own the stream: it reads a prefab from it when LoadAsset
        // first asks for it, so the stream must stay open while the bundle is used.
        private Stream m_stream;

        // Returns null, with an error logged, when the data cannot be read.
        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle { m_stream = stream };
            var shaders = new Dictionary<string, Shader>();
            var materials = bundle.m_materials;
            using (var reader = new StreamReader(stream, leaveOpen: true))
            {
                string line;
                int lineNumber = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNumber++;
                    string[] tokens = Tokens(line);
                    if (tokens.Length == 0 || tokens[0].StartsWith("#")) continue;
                    try
                    {
                        switch (tokens[0])
                        {
                            case "shader":
                                shaders.Add(tokens[1], ReadShader(tokens));
                                break;
                            case "material":
                                materials.Add(tokens[1], ReadMaterial(tokens, shaders));
                                break;
                            case "prefab":
                                bundle.m_assets.Add(tokens[1], null);
                                break;
                            default:
                                throw new FormatException("unknown asset kind '" + tokens[0] + "'");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("AssetBundle data is invalid at line " + lineNumber + ": " + ex.Message);
                        return null;
                    }
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            Object asset;
            if (!m_assets.TryGetValue(name, out asset)) return null;
            if (asset == null) m_assets[name] = asset = ReadPrefab(FindPrefabLine(name), m_materials);
            return asset as T;
        }

        private static string[] Tokens(string line)
        {
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Reads the stream again from its start, up to the prefab's line.
        private string[] FindPrefabLine(string path)
        {
            m_stream.Position = 0;
            using (var reader = new StreamReader(m_stream, leaveOpen: true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] tokens = Tokens(line);
                    if (tokens.Length > 1 && tokens[0] == "prefab" && string.Equals(tokens[1], path, StringComparison.OrdinalIgnoreCase))
                        return tokens;
                }
            }
            throw new FormatException("prefab '" + path + "' is no longer in the stream");
        }

        private static Shader ReadShader(string[] tokens)
        {
            var properties = tokens.Skip(3).Select(token =>
            {
                string[] parts = token.Split(':');
                return (parts[0], (ShaderPropertyType)Enum.Parse(typeof(ShaderPropertyType), parts[1]));
            });
            return new Shader(tokens[1], int.Parse(tokens[2], CultureInfo.InvariantCulture), properties.ToArray());
        }

        private static Material ReadMaterial(string[] tokens, Dictionary<string, Shader> shaders)
        {
            Shader shader = shaders[tokens[2]];
            var material = new Material(shader) { name = tokens[1] };
            foreach (string token in tokens.Skip(3))
            {
                string[] parts = token.Split('=');
                float[] values = parts[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                int index = Enumerable.Range(0, shader.GetPropertyCount()).First(i => shader.GetPropertyName(i) == parts[0]);
                switch (shader.GetPropertyType(index))
                {
                    case ShaderPropertyType.Color:
                        material.SetColor(parts[0], new Color(values[0], values[1], values[2], values[3]));
                        break;
                    case ShaderPropertyType.Vector:
                        material.SetVector(parts[0], new Vector4(values[0], values[1], values[2], values[3]));
                        break;
                    default:
                        material.SetFloat(parts[0], values[0]);
                        break;
                }
            }
            return material;
        }

        private static GameObject ReadPrefab(string[] tokens, Dictionary<string, Material> materials)
        {
            string path = tokens[1];
            var prefab = new GameObject(Path.GetFileNameWithoutExtension(path)) { m_isAsset = true };
            foreach (string token in tokens.Skip(2))
            {
                string[] parts = token.Split('=');
                Component component = prefab.AddComponent(FindComponentType(parts[0]));
                if (parts.Length > 1)
                    ((Renderer)component).sharedMaterials = parts[1].Split(',').Select(m => materials[m]).ToArray();
            }
            return prefab;
        }

        // A component is stored by its script's type name, found among the loaded assemblies.
        private static Type FindComponentType(string typeName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName) ?? assembly.GetType("UnityEngine." + typeName);
                if (type != null && typeof(Component).IsAssignableFrom(type)) return type;
            }
            throw new FormatException("unknown component type '" + typeName + "'");
        }
    }
}
