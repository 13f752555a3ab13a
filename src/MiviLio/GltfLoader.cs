/*
 * Builds a Unity model from a GLB file embedded in the mod. LoadEmbedded reads the file's JSON and
 * binary chunks and makes one GameObject per node of the scene, with the node's name and pose.
 * Every node with a mesh gets a MeshFilter and a MeshRenderer: one submesh per triangle
 * primitive, each with a plain lit material in the primitive's base colour. glTF is right-handed
 * and Unity left-handed, so the model is mirrored in X: positions and normals have X negated,
 * rotations (x, y, z, w) become (x, -y, -z, w), and every triangle's winding is reversed.
 * Textures, UVs, node matrices, cameras, lights and animations are not read. The finished model
 * goes through PetSkin.Apply, which puts the skin back on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace MiviLio;

/// <summary>Loads the pet models shipped inside the mod.</summary>
internal static class GltfLoader
{
    // "glTF" and the two chunk types, read as little-endian numbers.
    private const uint Magic = 0x46546C67, JsonChunk = 0x4E4F534A, BinChunk = 0x004E4942;

    /// <summary>The model in the named embedded resource, built under parent and named after the
    /// file. A missing or unreadable file throws, and nothing is left behind.</summary>
    public static GameObject LoadEmbedded(string name, Transform parent)
    {
        byte[] glb;
        using (var s = Schedule2.Res.Open(name))
        {
            if (s == null) throw new FileNotFoundException("no embedded model " + name, name);
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            glb = ms.ToArray();
        }
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != Magic)
            throw new InvalidDataException(name + " is not a GLB file");

        // The chunks follow the 12-byte header, each an 8-byte length and type and then its data.
        string json = null;
        int bin = -1;
        for (int at = 12; at + 8 <= glb.Length;)
        {
            int len = (int)BitConverter.ToUInt32(glb, at);
            uint type = BitConverter.ToUInt32(glb, at + 4);
            if (type == JsonChunk && json == null) json = Encoding.UTF8.GetString(glb, at + 8, len);
            else if (type == BinChunk && bin < 0) bin = at + 8;
            at += 8 + len;
        }
        if (json == null) throw new InvalidDataException(name + " has no JSON chunk");

        using var doc = JsonDocument.Parse(json);
        var root = new GameObject(Path.GetFileNameWithoutExtension(name));
        root.transform.SetParent(parent, false);
        try
        {
            var reader = new Reader(doc.RootElement, glb, bin, name);
            foreach (int n in reader.SceneNodes()) reader.Node(n, root.transform);
        }
        catch
        {
            UnityEngine.Object.Destroy(root);
            throw;
        }
        return PetSkin.Apply(root, glb);
    }

    /// <summary>One GLB file being turned into GameObjects.</summary>
    private sealed class Reader
    {
        private readonly JsonElement _r;
        private readonly byte[] _glb;
        private readonly int _bin;      // where the binary chunk's data starts, or -1
        private readonly string _name;

        public Reader(JsonElement r, byte[] glb, int bin, string name)
        {
            _r = r; _glb = glb; _bin = bin; _name = name;
        }

        /// <summary>The top nodes of the default scene; without scenes, every node that is no
        /// other node's child.</summary>
        public List<int> SceneNodes()
        {
            var list = new List<int>();
            if (_r.TryGetProperty("scenes", out var scenes) && scenes.GetArrayLength() > 0)
            {
                int s = _r.TryGetProperty("scene", out var si) ? si.GetInt32() : 0;
                if (scenes[s].TryGetProperty("nodes", out var top))
                    foreach (var n in top.EnumerateArray()) list.Add(n.GetInt32());
                return list;
            }
            if (!_r.TryGetProperty("nodes", out var nodes)) return list;
            var children = new HashSet<int>();
            foreach (var n in nodes.EnumerateArray())
                if (n.TryGetProperty("children", out var ch))
                    foreach (var c in ch.EnumerateArray()) children.Add(c.GetInt32());
            for (int i = 0; i < nodes.GetArrayLength(); i++)
                if (!children.Contains(i)) list.Add(i);
            return list;
        }

        /// <summary>Node i and everything below it, under parent.</summary>
        public void Node(int i, Transform parent)
        {
            var n = _r.GetProperty("nodes")[i];
            var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "Node" + i);
            var t = go.transform;
            t.SetParent(parent, false);
            // Mirroring X negates the X of a position and the Y and Z of a rotation's axis part.
            if (n.TryGetProperty("translation", out var p)) t.localPosition = new Vector3(-F(p, 0), F(p, 1), F(p, 2));
            if (n.TryGetProperty("rotation", out var q)) t.localRotation = new Quaternion(F(q, 0), -F(q, 1), -F(q, 2), F(q, 3));
            if (n.TryGetProperty("scale", out var sc)) t.localScale = new Vector3(F(sc, 0), F(sc, 1), F(sc, 2));
            if (n.TryGetProperty("mesh", out var m)) Mesh(m.GetInt32(), go);
            if (n.TryGetProperty("children", out var ch))
                foreach (var c in ch.EnumerateArray()) Node(c.GetInt32(), t);
        }

        /// <summary>Gives go the mesh's triangle primitives as one Unity mesh. The vertices keep the
        /// file's order, primitive after primitive, which PetSkin relies on to match weights.</summary>
        private void Mesh(int index, GameObject go)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var subs = new List<int[]>();
            var mats = new List<Material>();
            bool normals = true;
            foreach (var prim in _r.GetProperty("meshes")[index].GetProperty("primitives").EnumerateArray())
            {
                // Mode 4 (the default) is triangles; points, lines and strips are left out.
                if (prim.TryGetProperty("mode", out var mode) && mode.GetInt32() != 4) continue;
                var attr = prim.GetProperty("attributes");
                int first = verts.Count;
                var pos = Read(attr.GetProperty("POSITION").GetInt32());
                for (int v = 0; v + 2 < pos.Length; v += 3) verts.Add(new Vector3(-pos[v], pos[v + 1], pos[v + 2]));
                if (attr.TryGetProperty("NORMAL", out var na))
                {
                    var nr = Read(na.GetInt32());
                    for (int v = 0; v + 2 < nr.Length; v += 3) norms.Add(new Vector3(-nr[v], nr[v + 1], nr[v + 2]));
                }
                else
                {
                    normals = false;
                    for (int v = first; v < verts.Count; v++) norms.Add(Vector3.zero);
                }

                // Without indices the vertices are taken three at a time. Unity's indices count
                // from the start of the whole mesh, so each primitive's are moved past the ones
                // before it, and a, b, c becomes a, c, b so the faces still point outwards.
                float[] idx = prim.TryGetProperty("indices", out var ia) ? Read(ia.GetInt32()) : null;
                int count = idx?.Length ?? verts.Count - first;
                var tris = new int[count - count % 3];
                for (int k = 0; k < tris.Length; k += 3)
                {
                    tris[k] = first + (idx == null ? k : (int)idx[k]);
                    tris[k + 1] = first + (idx == null ? k + 2 : (int)idx[k + 2]);
                    tris[k + 2] = first + (idx == null ? k + 1 : (int)idx[k + 1]);
                }
                subs.Add(tris);
                mats.Add(Material(prim.TryGetProperty("material", out var mi) ? mi.GetInt32() : -1));
            }
            if (subs.Count == 0) return;

            var mesh = new Mesh { name = go.name };
            if (verts.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts.ToArray();
            mesh.normals = norms.ToArray();
            mesh.subMeshCount = subs.Count;
            for (int s = 0; s < subs.Count; s++) mesh.SetTriangles(subs[s], s);
            if (!normals) mesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
        }

        /// <summary>The material for material index i, or plain white for none. glTF colours are
        /// linear, so they are turned back into the sRGB values a Color is given in.</summary>
        private Material Material(int i)
        {
            if (i < 0 || !_r.TryGetProperty("materials", out var all)) return Models.Mat("gltf:white", Color.white);
            // glTF's defaults: white, fully metallic, fully rough.
            var c = Color.white;
            float metal = 1f, rough = 1f;
            if (all[i].TryGetProperty("pbrMetallicRoughness", out var pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out var f))
                    c = new Color(Srgb(F(f, 0)), Srgb(F(f, 1)), Srgb(F(f, 2)), F(f, 3));
                if (pbr.TryGetProperty("metallicFactor", out var mf)) metal = mf.GetSingle();
                if (pbr.TryGetProperty("roughnessFactor", out var rf)) rough = rf.GetSingle();
            }
            return Models.Mat("gltf:" + _name + ":" + i, c, metal, 1f - rough);
        }

        /// <summary>Every component of an accessor, element after element. Integers come back as
        /// their values, or scaled to 0..1 (-1..1 when signed) if the accessor is normalized; an
        /// accessor without a buffer view is all zeros.</summary>
        private float[] Read(int accessor)
        {
            var acc = _r.GetProperty("accessors")[accessor];
            int count = acc.GetProperty("count").GetInt32();
            int type = acc.GetProperty("componentType").GetInt32();
            int width = acc.GetProperty("type").GetString() switch
            {
                "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, _ => 16
            };
            var values = new float[count * width];
            if (!acc.TryGetProperty("bufferView", out var bv)) return values;
            if (_bin < 0) throw new InvalidDataException(_name + " has no binary chunk");

            var view = _r.GetProperty("bufferViews")[bv.GetInt32()];
            // Bytes per component: 1 for 5120 and 5121, 2 for 5122 and 5123, 4 for 5125 and 5126.
            int size = type >= 5125 ? 4 : type >= 5122 ? 2 : 1;
            int start = _bin + Int(view, "byteOffset") + Int(acc, "byteOffset");
            // Without a stride the elements are packed back to back.
            int stride = view.TryGetProperty("byteStride", out var st) ? st.GetInt32() : width * size;
            bool norm = acc.TryGetProperty("normalized", out var nz) && nz.GetBoolean();
            for (int e = 0; e < count; e++)
            {
                for (int k = 0; k < width; k++)
                {
                    int at = start + e * stride + k * size;
                    values[e * width + k] = type switch
                    {
                        5126 => BitConverter.ToSingle(_glb, at),
                        5125 => BitConverter.ToUInt32(_glb, at),
                        5123 => BitConverter.ToUInt16(_glb, at) / (norm ? 65535f : 1f),
                        5122 => norm ? Math.Max(-1f, BitConverter.ToInt16(_glb, at) / 32767f) : BitConverter.ToInt16(_glb, at),
                        5121 => _glb[at] / (norm ? 255f : 1f),
                        5120 => norm ? Math.Max(-1f, (sbyte)_glb[at] / 127f) : (sbyte)_glb[at],
                        _ => throw new InvalidDataException(_name + ": unknown component type " + type)
                    };
                }
            }
            return values;
        }

        private static float F(JsonElement a, int i) => a[i].GetSingle();

        private static int Int(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetInt32() : 0;

        private static float Srgb(float v) => v <= 0.0031308f ? v * 12.92f : 1.055f * MathF.Pow(v, 1f / 2.4f) - 0.055f;
    }
}
