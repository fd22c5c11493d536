using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace FanRunnerTestClone
{
    /// <summary>
    /// Builds the static model from a Wavefront OBJ at run time, and gives the baked animation the
    /// same materials, so the two models look alike. OBJ space is right-handed; like Unity's own
    /// importer, x is negated and the winding reversed so faces are not culled from the front.
    /// </summary>
    internal static class RuntimeObjModel
    {
        /// <summary>Parsed libraries by full path, stale once the file's write time changes.</summary>
        private static readonly Dictionary<string, KeyValuePair<DateTime, object>> FileCache =
            new Dictionary<string, KeyValuePair<DateTime, object>>(StringComparer.Ordinal);

        public static GameObject Load(string objPath, string skinPath, string swordTexturePath, Action<string> warning)
        {
            if (string.IsNullOrEmpty(objPath) || !File.Exists(objPath)) return null;
            // Parsed before anything is created, so a bad file leaves no objects behind.
            List<ObjPart> parts = ReadObj(objPath);
            Dictionary<string, MtlMaterial> library = ReadLibrary(objPath);
            var fallbacks = new List<string>();
            var materials = new Dictionary<string, Material>(StringComparer.Ordinal);
            var root = new GameObject("Fan_RunnerTestClone_MinecraftStaticVisual");
            try
            {
                foreach (ObjPart part in parts)
                {
                    // Named by the animated parts' rule, so both models' parts read alike.
                    string partName = BakedMeshAnimationPlayer.SafeName(part.ObjectName) + "_" + BakedMeshAnimationPlayer.SafeName(part.MaterialName);
                    // The child name keeps the object name, so sword and weapon parts stay out of
                    // the body bounds.
                    var child = new GameObject("ObjMeshPart_" + partName);
                    child.transform.SetParent(root.transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = BuildMesh(part, "RunnerTestClone_Obj_" + partName);
                    Material material;
                    // Parts of one material share it, as they would in an imported model.
                    if (!materials.TryGetValue(part.MaterialName, out material))
                    {
                        material = BuildMaterial(part.MaterialName, library, objPath, skinPath, swordTexturePath, fallbacks);
                        materials.Add(part.MaterialName, material);
                    }
                    child.AddComponent<MeshRenderer>().sharedMaterial = material;
                }
            }
            catch
            {
                Object.Destroy(root);
                throw;
            }
            ReportFallbacks(fallbacks, warning);
            return root;
        }

        public static Material LoadMaterialForAnimation(string materialName, string objPath, string fallbackSkinPath, string fallbackSwordPath, Action<string> warning)
        {
            var fallbacks = new List<string>();
            Dictionary<string, MtlMaterial> library = !string.IsNullOrEmpty(objPath) && File.Exists(objPath) ? ReadLibrary(objPath) : null;
            Material material = BuildMaterial(materialName ?? string.Empty, library, objPath, fallbackSkinPath, fallbackSwordPath, fallbacks);
            ReportFallbacks(fallbacks, warning);
            return material;
        }

        private static List<ObjPart> ReadObj(string path)
        {
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var parts = new List<ObjPart>();
            var partsByKey = new Dictionary<string, ObjPart>(StringComparer.Ordinal);
            string objectName = null;
            string partName = "default";
            string materialName = "default";
            ObjPart current = null;
            var face = new List<int>();
            int lineNumber = 0;
            foreach (string rawLine in File.ReadLines(path))
            {
                lineNumber++;
                string rest;
                string[] tokens = Tokenize(rawLine, out rest);
                if (tokens == null) continue;
                switch (tokens[0])
                {
                    case "v":
                        positions.Add(new Vector3(-ParseFloat(tokens, 1, lineNumber), ParseFloat(tokens, 2, lineNumber), ParseFloat(tokens, 3, lineNumber)));
                        break;
                    case "vt":
                        // A one-value vt is valid OBJ; v then defaults to 0.
                        uvs.Add(new Vector2(ParseFloat(tokens, 1, lineNumber), tokens.Length > 2 ? ParseFloat(tokens, 2, lineNumber) : 0f));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-ParseFloat(tokens, 1, lineNumber), ParseFloat(tokens, 2, lineNumber), ParseFloat(tokens, 3, lineNumber)));
                        break;
                    case "o":
                    case "g":
                        // A group inside a named object keeps the object's name, so "o sword" with
                        // "g blade" still reads as a sword.
                        string name = rest.Length > 0 ? rest : "default";
                        if (tokens[0] == "o") objectName = name;
                        partName = objectName == null || name == objectName ? name : objectName + "_" + name;
                        current = null;
                        break;
                    case "usemtl":
                        materialName = rest.Length > 0 ? rest : "default";
                        current = null;
                        break;
                    case "f":
                        if (tokens.Length < 4) throw new InvalidDataException("OBJ line " + lineNumber + ": a face needs at least three vertices.");
                        if (current == null)
                        {
                            string key = partName + "\n" + materialName;
                            if (!partsByKey.TryGetValue(key, out current))
                            {
                                current = new ObjPart { ObjectName = partName, MaterialName = materialName };
                                partsByKey.Add(key, current);
                                parts.Add(current);
                            }
                        }
                        face.Clear();
                        for (int i = 1; i < tokens.Length; i++)
                            face.Add(AddVertex(current, tokens[i], positions, uvs, normals, lineNumber));
                        // Polygons are fanned from their first corner, written in reverse to match
                        // the mirrored x.
                        for (int i = 1; i + 1 < face.Count; i++)
                        {
                            current.Triangles.Add(face[0]);
                            current.Triangles.Add(face[i + 1]);
                            current.Triangles.Add(face[i]);
                        }
                        break;
                }
            }
            if (parts.Count == 0) throw new InvalidDataException("OBJ file has no faces: " + path);
            return parts;
        }

        /// Returns the part's vertex for one "v", "v/vt", "v//vn" or "v/vt/vn" corner, adding it
        /// once. A corner without vn gets a zero normal, filled in by BuildMesh.
        private static int AddVertex(ObjPart part, string token, List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals, int lineNumber)
        {
            string[] fields = token.Split('/');
            if (fields.Length > 3) throw new InvalidDataException("OBJ line " + lineNumber + ": bad face vertex " + token + ".");
            int position = ResolveIndex(fields[0], positions.Count, lineNumber);
            int uv = fields.Length > 1 && fields[1].Length > 0 ? ResolveIndex(fields[1], uvs.Count, lineNumber) : -1;
            int normal = fields.Length > 2 && fields[2].Length > 0 ? ResolveIndex(fields[2], normals.Count, lineNumber) : -1;
            var key = (position, uv, normal);
            int index;
            if (!part.VertexByCorner.TryGetValue(key, out index))
            {
                index = part.Positions.Count;
                part.VertexByCorner.Add(key, index);
                part.Positions.Add(positions[position]);
                part.Uvs.Add(uv >= 0 ? uvs[uv] : Vector2.zero);
                part.Normals.Add(normal >= 0 ? normals[normal] : Vector3.zero);
            }
            return index;
        }

        private static int ResolveIndex(string text, int count, int lineNumber)
        {
            int value;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException("OBJ line " + lineNumber + ": bad index " + text + ".");
            // OBJ indices start at 1; negative ones count back from the latest element, -1 being the last.
            int index = value > 0 ? value - 1 : count + value;
            if (value == 0 || index < 0 || index >= count)
                throw new InvalidDataException("OBJ line " + lineNumber + ": index " + text + " is out of range (" + count + " defined).");
            return index;
        }

        private static Mesh BuildMesh(ObjPart part, string name)
        {
            Vector3[] vertices = part.Positions.ToArray();
            Vector3[] normals = part.Normals.ToArray();
            int[] triangles = part.Triangles.ToArray();
            // Vertices without a normal get the area-weighted sum of their faces' normals, since the
            // stand-in's Mesh offers no RecalculateNormals. Triangles are clockwise from the front
            // here, as Unity expects.
            var sums = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]];
                Vector3 faceNormal = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
                for (int k = 0; k < 3; k++) sums[triangles[i + k]] += faceNormal;
            }
            for (int i = 0; i < normals.Length; i++)
                if (normals[i].sqrMagnitude < 1e-12f) normals[i] = sums[i].sqrMagnitude > 1e-12f ? sums[i].normalized : Vector3.up;

            var mesh = new Mesh();
            mesh.name = name;
            // Set before the triangles, which would not fit 16-bit indices past 65535 vertices.
            if (vertices.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.uv = part.Uvs.ToArray();
            mesh.normals = normals;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// Material names with no library, no entry or no readable texture take the fallback
        /// texture: sword.png for names containing "sword", skin.png otherwise.
        private static Material BuildMaterial(string materialName, Dictionary<string, MtlMaterial> library, string objPath, string skinPath, string swordPath, List<string> fallbacks)
        {
            var material = new Material(Shader.Find("Standard"));
            material.name = materialName;
            MtlMaterial definition = null;
            string reason;
            Texture2D texture = null;
            if (library == null)
                reason = "no material library";
            else if (!library.TryGetValue(materialName, out definition))
                reason = "not in the material library";
            else if (definition.Texture == null)
                reason = "no map_Kd";
            else
            {
                // map_Kd is relative to the OBJ's folder; backslashes come from Windows exporters.
                string texturePath = Path.Combine(Path.GetDirectoryName(objPath) ?? string.Empty, definition.Texture.Replace('\\', Path.DirectorySeparatorChar));
                texture = LoadTexture(texturePath);
                reason = "texture " + definition.Texture + " not readable";
            }
            if (definition != null && definition.HasColor) material.color = definition.Color;
            if (texture == null)
            {
                string fallbackPath = materialName.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0 ? swordPath : skinPath;
                texture = LoadTexture(fallbackPath);
                fallbacks.Add(materialName + " (" + reason + ") -> " + (texture != null ? Path.GetFileName(fallbackPath) : "no texture, " + fallbackPath + " not readable"));
            }
            if (texture != null) material.mainTexture = texture;
            return material;
        }

        private static Texture2D LoadTexture(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // LoadImage replaces the 2x2 placeholder size with the image's own.
            var texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            {
                Object.Destroy(texture);
                return null;
            }
            texture.name = Path.GetFileNameWithoutExtension(path);
            return texture;
        }

        private static void ReportFallbacks(List<string> fallbacks, Action<string> warning)
        {
            if (fallbacks.Count > 0 && warning != null)
                warning("Model materials fell back to the bundled textures: " + string.Join("; ", fallbacks.ToArray()) + ".");
        }

        /// Merges the OBJ's mtllib files; null when none of them exists. Both the OBJ's library list
        /// and each MTL are read once per file version, not once per part.
        private static Dictionary<string, MtlMaterial> ReadLibrary(string objPath)
        {
            Dictionary<string, MtlMaterial> merged = null;
            foreach (string libraryPath in Cached(objPath, ReadLibraryPaths))
            {
                if (!File.Exists(libraryPath)) continue;
                if (merged == null) merged = new Dictionary<string, MtlMaterial>(StringComparer.Ordinal);
                // The first library that defines a name wins.
                foreach (KeyValuePair<string, MtlMaterial> pair in Cached(libraryPath, ReadMtl))
                    if (!merged.ContainsKey(pair.Key)) merged.Add(pair.Key, pair.Value);
            }
            return merged;
        }

        private static T Cached<T>(string path, Func<string, T> read) where T : class
        {
            string fullPath = Path.GetFullPath(path);
            DateTime writeTime = File.GetLastWriteTimeUtc(fullPath);
            KeyValuePair<DateTime, object> entry;
            if (FileCache.TryGetValue(fullPath, out entry) && entry.Key == writeTime) return (T)entry.Value;
            T value = read(fullPath);
            FileCache[fullPath] = new KeyValuePair<DateTime, object>(writeTime, value);
            return value;
        }

        private static List<string> ReadLibraryPaths(string objPath)
        {
            var paths = new List<string>();
            string directory = Path.GetDirectoryName(objPath) ?? string.Empty;
            foreach (string rawLine in File.ReadLines(objPath))
            {
                string rest;
                string[] tokens = Tokenize(rawLine, out rest);
                if (tokens == null || tokens[0] != "mtllib" || rest.Length == 0) continue;
                // One name with spaces in it, else several names.
                if (File.Exists(Path.Combine(directory, rest))) paths.Add(Path.Combine(directory, rest));
                else for (int i = 1; i < tokens.Length; i++) paths.Add(Path.Combine(directory, tokens[i]));
            }
            return paths;
        }

        private static Dictionary<string, MtlMaterial> ReadMtl(string mtlPath)
        {
            var materials = new Dictionary<string, MtlMaterial>(StringComparer.Ordinal);
            MtlMaterial current = null;
            int lineNumber = 0;
            foreach (string rawLine in File.ReadLines(mtlPath))
            {
                lineNumber++;
                string rest;
                string[] tokens = Tokenize(rawLine, out rest);
                if (tokens == null) continue;
                string keyword = tokens[0].ToLowerInvariant();
                if (keyword == "newmtl")
                {
                    current = new MtlMaterial();
                    materials[rest] = current;
                }
                else if (current != null && keyword == "kd" && tokens.Length > 1)
                {
                    // "Kd r" alone is a grey.
                    float r = ParseFloat(tokens, 1, lineNumber);
                    current.Color = new Color(r, tokens.Length > 2 ? ParseFloat(tokens, 2, lineNumber) : r, tokens.Length > 3 ? ParseFloat(tokens, 3, lineNumber) : r, 1f);
                    current.HasColor = true;
                }
                else if (current != null && keyword == "map_kd" && rest.Length > 0)
                {
                    // Options such as "-s 1 1 1" come first; the file name is then the last token.
                    current.Texture = rest[0] == '-' ? tokens[tokens.Length - 1] : rest;
                }
            }
            return materials;
        }

        /// Splits a line without its comment; null for a blank line. rest is the text after the keyword.
        private static string[] Tokenize(string rawLine, out string rest)
        {
            rest = string.Empty;
            int hash = rawLine.IndexOf('#');
            string line = (hash >= 0 ? rawLine.Substring(0, hash) : rawLine).Trim();
            if (line.Length == 0) return null;
            string[] tokens = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            rest = line.Substring(tokens[0].Length).Trim();
            return tokens;
        }

        private static float ParseFloat(string[] tokens, int index, int lineNumber)
        {
            float value;
            if (index >= tokens.Length || !float.TryParse(tokens[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException("Line " + lineNumber + ": expected a number after " + tokens[0] + ".");
            return value;
        }

        /// One mesh per OBJ object and material; corners shared by faces become one vertex.
        private sealed class ObjPart
        {
            public string ObjectName;
            public string MaterialName;
            public readonly Dictionary<(int, int, int), int> VertexByCorner = new Dictionary<(int, int, int), int>();
            public readonly List<Vector3> Positions = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<int> Triangles = new List<int>();
        }

        private sealed class MtlMaterial
        {
            public Color Color;
            public bool HasColor;
            public string Texture;
        }
    }
}
