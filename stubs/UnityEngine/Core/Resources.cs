// A stand-in for the Unity engine: Resources, served from the folder "Resources" beside the build output. A TextAsset
// is any file at that path stem (its text and bytes); a ScriptableObject is a .json file read onto a new instance;
// other assets (prefabs, materials, shaders, textures, clips) are blank placeholders of the asked type when a file is
// there, except a .obj model, which brings its meshes, and a .gltf model, which brings its nodes, their meshes and their lights.
// No file gives null, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<string, string[]> s_Extensions = new Dictionary<string, string[]>
        {
            ["TextAsset"] = new[] { ".txt", ".json", ".bytes", ".csv", ".xml", ".yaml", ".html", ".htm", ".md" },
            ["GameObject"] = new[] { ".prefab", ".fbx", ".obj", ".glb", ".gltf", ".blend", ".dae" },
            ["Texture2D"] = new[] { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".exr", ".tif", ".tiff", ".bmp" },
            ["AudioClip"] = new[] { ".wav", ".ogg", ".mp3", ".aif", ".aiff", ".flac" },
            ["VideoClip"] = new[] { ".mp4", ".webm", ".mov", ".m4v" },
            ["Material"] = new[] { ".mat" },
            ["Shader"] = new[] { ".shader", ".shadergraph" },
            ["AnimationClip"] = new[] { ".anim" },
            ["ScriptableObject"] = new[] { ".json", ".asset" },
        };

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");
        internal static void Reset() => s_Cache.Clear();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            if (s_Cache.TryGetValue((path, systemTypeInstance), out var cached) && cached) return cached;
            var files = FilesAt(path);
            string file = Pick(files, systemTypeInstance);
            if (file == null) return null;
            var obj = Make(file, systemTypeInstance);
            if (obj != null) s_Cache[(path, systemTypeInstance)] = obj;
            return obj;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            path = (path ?? "").Replace('\\', '/').Trim('/');
            string dir = Path.Combine(Root, path);
            var result = new List<Object>();
            if (Directory.Exists(dir))
            {
                var exts = ExtensionsFor(systemTypeInstance);
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    if (exts != null && !exts.Contains(Path.GetExtension(f).ToLowerInvariant())) continue;
                    string rel = Path.GetRelativePath(Root, f).Replace('\\', '/');
                    rel = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                    var o = Load(rel, systemTypeInstance);
                    if (o != null && !result.Contains(o)) result.Add(o);
                }
            }
            else
            {
                var o = Load(path, systemTypeInstance);
                if (o != null) result.Add(o);
            }
            return result.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (s_Cache.TryGetValue(("<builtin>/" + path, type), out var cached) && cached) return cached;
            // Any path gives a blank object of the asked type here, and no file is read; Unity
            // finds only the resources it ships and gives null with an error for other names.
            var obj = Placeholder(type, path, null, 0);
            if (obj != null) s_Cache[("<builtin>/" + path, type)] = obj;
            return obj;
        }

        static string[] FilesAt(string path)
        {
            string full = Path.Combine(Root, path);
            string dir = Path.GetDirectoryName(full);
            string stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            var all = Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal);
            var exact = all.Where(f => Path.GetFileNameWithoutExtension(f) == stem).ToArray();
            if (exact.Length > 0) return exact;
            return all.Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        static string[] ExtensionsFor(Type t)
        {
            for (var b = t; b != null && b != typeof(Object); b = b.BaseType)
                if (s_Extensions.TryGetValue(b.Name, out var e)) return e;
            return null;
        }

        static string Pick(string[] files, Type t)
        {
            if (files.Length == 0) return null;
            var exts = ExtensionsFor(t);
            if (exts != null)
                foreach (var ext in exts)
                    foreach (var f in files)
                        if (string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase)) return f;
            // When no file has one of the type's extensions, the first file at the path is used
            // and still made into the asked type, so a lone .txt can give a placeholder texture;
            // Unity's Load gives null when no asset of that type is at the path.
            return files[0];
        }

        static Object Make(string file, Type type)
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            // Loading as Object here always gives a TextAsset of the file's bytes, whatever the
            // file holds; Unity gives the asset that is there, such as a Texture2D for an image.
            if (type == typeof(Object)) type = typeof(TextAsset);
            if (typeof(TextAsset).IsAssignableFrom(type))
                return new TextAsset(File.ReadAllBytes(file)) { name = stem };
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var so = ScriptableObject.CreateInstance(type);
                so.name = stem;
                try { JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so); }
                catch (Exception e) { Debug.LogWarning("Resources: " + file + " is not JSON for " + type.Name + ": " + e.Message); }
                return so;
            }
            if (type == typeof(GameObject))
            {
                var go = new GameObject(stem);
                go.m_IsAsset = true;
                if (file.EndsWith(".obj", StringComparison.OrdinalIgnoreCase)) ImportObj(go, file);
                if (file.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)) ImportGltf(go, file);
                return go;
            }
            // A component type such as a MonoBehaviour reaches this line and gives a new component
            // on no GameObject; Unity gives the component found on the prefab's root object, or
            // null when the root has none.
            return Placeholder(type, stem, file, 0);
        }

        // A Wavefront .obj model imports as Unity imports one: a child per object ("o" or "g" line) holding a
        // MeshFilter and a MeshRenderer, x mirrored into Unity's left-handed space, its material named after
        // the part's "usemtl" line. Only v, f and usemtl lines are read.
        static void ImportObj(GameObject root, string file)
        {
            var points = new List<Vector3>();
            var parts = new List<(string name, List<int> corners)>();
            var materials = new Dictionary<int, string>();
            foreach (var line in File.ReadLines(file))
            {
                var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                float F(int i) => float.Parse(t[i], System.Globalization.CultureInfo.InvariantCulture);
                int Index(int i) { int v = int.Parse(t[i].Split('/')[0], System.Globalization.CultureInfo.InvariantCulture); return v < 0 ? points.Count + v : v - 1; }
                if (t[0] == "v" && t.Length >= 4) points.Add(new Vector3(-F(1), F(2), F(3)));
                else if ((t[0] == "o" || t[0] == "g") && t.Length > 1) parts.Add((t[1], new List<int>()));
                else if (t[0] == "usemtl" && t.Length > 1)
                {
                    if (parts.Count == 0) parts.Add(("default", new List<int>()));
                    materials[parts.Count - 1] = string.Join(" ", t.Skip(1));
                }
                else if (t[0] == "f" && t.Length >= 4)
                {
                    if (parts.Count == 0) parts.Add(("default", new List<int>()));
                    // A polygon is a fan from its first corner; the mirror reverses the winding.
                    for (int k = 3; k < t.Length; k++) parts[parts.Count - 1].corners.AddRange(new[] { Index(1), Index(k), Index(k - 1) });
                }
            }
            for (int n = 0; n < parts.Count; n++)
            {
                var (name, corners) = parts[n];
                if (corners.Count == 0) continue;
                var map = new Dictionary<int, int>();
                var vertices = new List<Vector3>();
                var triangles = new int[corners.Count];
                for (int i = 0; i < corners.Count; i++)
                {
                    if (!map.TryGetValue(corners[i], out var j)) { map[corners[i]] = j = vertices.Count; vertices.Add(points[corners[i]]); }
                    triangles[i] = j;
                }
                var part = new GameObject(name) { m_IsAsset = true };
                part.transform.SetParent(root.transform, false);
                AddMesh(part, vertices.ToArray(), triangles, materials.TryGetValue(n, out var material) ? material : "Default-Material");
            }
        }

        // A part's imported mesh, drawn with a material of the given name.
        static void AddMesh(GameObject part, Vector3[] vertices, int[] triangles, string material)
        {
            var mesh = new Mesh { name = part.name, vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = material };
        }

        // A glTF model imports a child per node (named after it, or "Node-<index>") under its parent node, at its translation
        // and rotation (x mirrored, as for a .obj), with a Light where the node carries a KHR_lights_punctual light, and a
        // MeshFilter and a MeshRenderer where it carries a mesh: the first primitive's POSITION floats, from a buffer
        // embedded as base64, read as unindexed triangles.
        static void ImportGltf(GameObject root, string file)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
            var gltf = doc.RootElement;
            if (!gltf.TryGetProperty("nodes", out var nodes)) return;
            var made = new Transform[nodes.GetArrayLength()];
            for (int i = 0; i < nodes.GetArrayLength(); i++)
            {
                var node = nodes[i];
                var part = new GameObject(node.TryGetProperty("name", out var name) ? name.GetString() : "Node-" + i) { m_IsAsset = true };
                part.transform.SetParent(root.transform, false);
                made[i] = part.transform;
                if (node.TryGetProperty("translation", out var t)) part.transform.localPosition = new Vector3(-t[0].GetSingle(), t[1].GetSingle(), t[2].GetSingle());
                if (node.TryGetProperty("rotation", out var r)) part.transform.localRotation = new Quaternion(r[0].GetSingle(), -r[1].GetSingle(), -r[2].GetSingle(), r[3].GetSingle());
                if (node.TryGetProperty("mesh", out var m))
                {
                    var accessor = gltf.GetProperty("accessors")[gltf.GetProperty("meshes")[m.GetInt32()].GetProperty("primitives")[0].GetProperty("attributes").GetProperty("POSITION").GetInt32()];
                    var view = gltf.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
                    string uri = gltf.GetProperty("buffers")[view.GetProperty("buffer").GetInt32()].GetProperty("uri").GetString();
                    var bytes = Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
                    int start = (view.TryGetProperty("byteOffset", out var viewOffset) ? viewOffset.GetInt32() : 0) + (accessor.TryGetProperty("byteOffset", out var offset) ? offset.GetInt32() : 0);
                    var vertices = new Vector3[accessor.GetProperty("count").GetInt32()];
                    for (int v = 0; v < vertices.Length; v++) vertices[v] = new Vector3(-BitConverter.ToSingle(bytes, start + 12 * v), BitConverter.ToSingle(bytes, start + 12 * v + 4), BitConverter.ToSingle(bytes, start + 12 * v + 8));
                    // The mirror reverses the winding.
                    AddMesh(part, vertices, Enumerable.Range(0, vertices.Length).Select(k => k - k % 3 + (3 - k % 3) % 3).ToArray(), "Default-Material");
                }
                if (!node.TryGetProperty("extensions", out var ext) || !ext.TryGetProperty("KHR_lights_punctual", out var use)) continue;
                string type = gltf.GetProperty("extensions").GetProperty("KHR_lights_punctual").GetProperty("lights")[use.GetProperty("light").GetInt32()].GetProperty("type").GetString();
                part.AddComponent<Light>().type = type == "spot" ? LightType.Spot : type == "directional" ? LightType.Directional : LightType.Point;
            }
            for (int i = 0; i < made.Length; i++)
                if (nodes[i].TryGetProperty("children", out var children))
                    foreach (var child in children.EnumerateArray()) made[child.GetInt32()].SetParent(made[i], false);
        }

        // A blank object of a type the other parts of the stand-in declare: its parameterless constructor, or the one
        // with fewest parameters given plain values (a PNG's own size for a texture).
        static Object Placeholder(Type type, string name, string file, int depth)
        {
            if (type.IsAbstract || depth > 3) return null;
            var ctors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(c => c.GetParameters().Length).ToArray();
            (int w, int h) = PngSize(file);
            foreach (var c in ctors)
            {
                var ps = c.GetParameters();
                var args = new object[ps.Length];
                int ints = 0;
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    var pt = ps[i].ParameterType;
                    if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                    else if (pt == typeof(int)) args[i] = ints++ == 0 ? w : h;
                    else if (pt == typeof(string)) args[i] = name;
                    else if (typeof(Object).IsAssignableFrom(pt)) { args[i] = Placeholder(pt, name, null, depth + 1); ok = args[i] != null; }
                    else if (pt.IsValueType) args[i] = Activator.CreateInstance(pt);
                    else ok = false;
                }
                if (!ok) continue;
                try
                {
                    var o = (Object)c.Invoke(args);
                    o.name = name;
                    return o;
                }
                catch (Exception) { }
            }
            return null;
        }

        static (int, int) PngSize(string file)
        {
            try
            {
                if (file != null && file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    var b = new byte[24];
                    using (var s = File.OpenRead(file)) if (s.Read(b, 0, 24) == 24)
                        return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
                }
            }
            catch (IOException) { }
            // A texture from a file that is not a PNG, or from a PNG that cannot be read, is 2 by
            // 2 here, where Unity gives the image its real size.
            return (2, 2);
        }
    }
}
