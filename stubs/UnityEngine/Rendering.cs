// Plain stand-in for the Unity engine's rendering data: Mesh, MeshFilter, Renderer, Material, Shader, Texture2D
// and ImageConversion. Nothing is drawn: every enabled renderer on an active object counts as seen. Only the
// members this project calls.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }

        // As in Unity, the getters hand out copies.
        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with 16-bit indices.");
                    return;
                }
                _vertices = (Vector3[])value.Clone();
            }
        }

        /// <summary>
        /// Arrays of any length are accepted here. Unity refuses normals or uv whose length differs
        /// from the vertex count and logs an error.
        /// </summary>
        public Vector3[] normals { get { return (Vector3[])_normals.Clone(); } set { _normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])_uv.Clone(); } set { _uv = (Vector2[])value.Clone(); } }

        public int[] triangles
        {
            get { return (int[])_triangles.Clone(); }
            set
            {
                foreach (int index in value)
                {
                    if (index < 0 || index >= _vertices.Length)
                    {
                        Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                        return;
                    }
                }
                _triangles = (int[])value.Clone();
                // Unity recalculates the bounds when triangles are assigned.
                RecalculateBounds();
            }
        }

        // Only a hint for the GPU upload; nothing is drawn here.
        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var box = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 vertex in _vertices) box.Encapsulate(vertex);
            bounds = box;
        }

        internal Mesh Copy()
        {
            return new Mesh { name = name + "(Clone)", indexFormat = indexFormat, _vertices = _vertices, _normals = _normals, _uv = _uv, _triangles = _triangles, bounds = bounds };
        }

        /// <summary>
        /// The unit cube, or for a sphere the octahedron inside the unit-diameter sphere (its box is the same).
        /// </summary>
        internal static Mesh Primitive(bool sphere)
        {
            var mesh = new Mesh { name = sphere ? "Sphere" : "Cube" };
            if (sphere)
            {
                mesh.vertices = new[] { Vector3.up * 0.5f, Vector3.down * 0.5f, Vector3.left * 0.5f, Vector3.right * 0.5f, Vector3.forward * 0.5f, Vector3.back * 0.5f };
                mesh.triangles = new[] { 0, 4, 3, 0, 3, 5, 0, 5, 2, 0, 2, 4, 1, 3, 4, 1, 5, 3, 1, 2, 5, 1, 4, 2 };
            }
            else
            {
                var corners = new Vector3[8];
                for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                mesh.vertices = corners;
                mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            }
            mesh.normals = mesh.vertices;
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        [NonSerialized] private bool _instanced;

        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy && LocalMesh() != null;

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { _materials = new[] { value }; }
        }

        /// <summary>
        /// The first time they are asked for, the renderer's materials are replaced by copies of its own.
        /// </summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    for (int i = 0; i < _materials.Length; i++)
                        if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                }
                return (Material[])_materials.Clone();
            }
            set
            {
                _materials = (Material[])value.Clone();
                _instanced = true;
            }
        }

        public Material material
        {
            get { Material[] all = materials; return all.Length > 0 ? all[0] : null; }
            set { materials = new[] { value }; }
        }

        /// <summary>
        /// The world box around the eight corners of the mesh's box; as in Unity, empty on an inactive object.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (!gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                Mesh mesh = LocalMesh();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        internal virtual Mesh LocalMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh LocalMesh() => sharedMesh;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// HasProperty knows only the properties listed here. Unity's Standard shader has many
        /// more, such as _Glossiness and _Metallic, so code that checks those gets false in this
        /// stub but true in Unity.
        /// </summary>
        private static readonly Dictionary<string, Shader> s_builtIn = new Dictionary<string, Shader>
        {
            { "Standard", new Shader("Standard", "_Color", "_MainTex", "_EmissionColor") },
            { "Unlit/Color", new Shader("Unlit/Color", "_Color") }
        };

        internal readonly HashSet<string> m_properties;

        private Shader(string name, params string[] properties)
        {
            m_name = name;
            m_properties = new HashSet<string>(properties);
        }

        /// <summary>
        /// Only the built-in shaders of this stand-in are found; any other name gives null, as a shader missing from a build does.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader shader;
            return s_builtIn.TryGetValue(name, out shader) ? shader : null;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            m_name = string.Empty;
            _colors["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            m_name = source.m_name;
            mainTexture = source.mainTexture;
            _colors = new Dictionary<string, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public bool HasProperty(string name) => shader != null && shader.m_properties.Contains(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public Color GetColor(string name)
        {
            Color value;
            return _colors.TryGetValue(name, out value) ? value : new Color(0f, 0f, 0f, 0f);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            Resize(width, height);
        }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] s_pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Takes the image size from the PNG header (IHDR); the pixels are not decoded, since nothing draws them.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < s_pngSignature.Length; i++)
                if (data[i] != s_pngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] data, int offset) => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
