/*
 * Turns the rigid meshes of a model built from a GLB file into skinned meshes, so that they bend
 * with the model's bones. Apply parses the GLB's JSON chunk, and for each node that has both a
 * skin and a mesh it uses Find to locate the transform and joint bones with the same names under
 * root. It then reads the per-vertex joint indices and weights through Read and swaps the
 * MeshFilter and MeshRenderer for a SkinnedMeshRenderer. Bind poses are taken from the model's
 * pose at the moment of the call.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace MiviLio;

/// <summary>Puts a GLB model's skin back on the Unity model built from it, so every part follows
/// its own bone when the rig moves it.</summary>
internal static class PetSkin
{
    /// <summary>The model as it is drawn, with the weighting written for its bone names put back.
    /// A model without a skeleton comes back untouched.</summary>
    public static GameObject Apply(GameObject root, byte[] glb)
    {
        try
        {
            if (root == null || glb == null || glb.Length < 20) return root;
            // The JSON chunk's length sits at byte 12, just after the 12-byte file header; the
            // JSON text starts at byte 20, after that chunk's length and type.
            int jsonLen = (int)BitConverter.ToUInt32(glb, 12);
            int bin = 20 + jsonLen + 8; // chunk header in between

            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, jsonLen));
            var r = doc.RootElement;
            if (!r.TryGetProperty("skins", out var skins) || skins.GetArrayLength() == 0) return root;
            var nodes = r.GetProperty("nodes");

            for (int i = 0; i < nodes.GetArrayLength(); i++)
            {
                var node = nodes[i];
                // Only nodes with both a skin and a mesh are converted, and names are the only
                // link between GLB nodes and Unity transforms.
                if (!node.TryGetProperty("skin", out var skinIndex) || !node.TryGetProperty("mesh", out var meshIndex)) continue;
                var t = Find(root.transform, node.TryGetProperty("name", out var nm) ? nm.GetString() : null);
                if (t == null) continue;

                // The joints this node's weights point at, by node index.
                var skin = skins[skinIndex.GetInt32()];
                var joints = skin.GetProperty("joints");
                var bones = new Transform[joints.GetArrayLength()];
                for (int j = 0; j < bones.Length; j++)
                {
                    var jn = nodes[joints[j].GetInt32()];
                    bones[j] = Find(root.transform, jn.TryGetProperty("name", out var bn) ? bn.GetString() : null);
                    if (bones[j] == null) return root; // a joint that isn't in the rig: leave it standing
                }

                var mf = t.GetComponent<MeshFilter>();
                var mr = t.GetComponent<MeshRenderer>();
                // A node that is found but lacks the plain mesh components is passed over.
                if (mf == null || mr == null || mf.sharedMesh == null) continue;
                var mesh = mf.sharedMesh;

                // Every part of the mesh's weights, in the order the vertices are in.
                var weights = new List<BoneWeight>();
                var prims = r.GetProperty("meshes")[meshIndex.GetInt32()].GetProperty("primitives");
                foreach (var prim in prims.EnumerateArray())
                {
                    var attr = prim.GetProperty("attributes");
                    // A primitive without joint or weight data ends the whole pass; nodes
                    // converted earlier stay converted.
                    if (!attr.TryGetProperty("JOINTS_0", out var ji) || !attr.TryGetProperty("WEIGHTS_0", out var wi)) return root;
                    var idx = Read(r, ji.GetInt32(), glb, bin, false);
                    var wts = Read(r, wi.GetInt32(), glb, bin, true);
                    // There are four joint entries per vertex, so a primitive with 120 entries
                    // covers 30 vertices.
                    int n = idx.Length / 4;
                    for (int v = 0; v < n; v++)
                    {
                        float a = wts[v * 4], b = wts[v * 4 + 1], c = wts[v * 4 + 2], d = wts[v * 4 + 3];
                        float sum = a + b + c + d;
                        // Weights are scaled to add up to 1, so 0.5, 0.3, 0, 0 becomes 0.625,
                        // 0.375, 0, 0; when all are zero, the full weight goes to the first joint.
                        if (sum <= 0) { a = 1; sum = 1; }
                        weights.Add(new BoneWeight
                        {
                            boneIndex0 = (int)idx[v * 4],     weight0 = a / sum,
                            boneIndex1 = (int)idx[v * 4 + 1], weight1 = b / sum,
                            boneIndex2 = (int)idx[v * 4 + 2], weight2 = c / sum,
                            boneIndex3 = (int)idx[v * 4 + 3], weight3 = d / sum
                        });
                    }
                }
                // The weights gathered from all primitives must match the Unity mesh's vertices
                // one for one; otherwise this node and every node after it stay rigid.
                if (weights.Count != mesh.vertexCount) return root;

                var binds = new Matrix4x4[bones.Length];
                for (int i2 = 0; i2 < bones.Length; i2++)
                    binds[i2] = bones[i2].worldToLocalMatrix * t.localToWorldMatrix;
                mesh.boneWeights = new Il2CppStructArray<BoneWeight>(weights.ToArray());
                mesh.bindposes = new Il2CppStructArray<Matrix4x4>(binds);

                // The materials are kept before the plain components are removed, and
                // DestroyImmediate removes them at once rather than at the end of the frame.
                var mats = mr.sharedMaterials;
                UnityEngine.Object.DestroyImmediate(mr);
                UnityEngine.Object.DestroyImmediate(mf);
                var smr = t.gameObject.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterials = mats;
                smr.bones = new Il2CppReferenceArray<Transform>(bones);
                smr.rootBone = bones[0];
                // The skinned mesh keeps updating even when it is off screen.
                smr.updateWhenOffscreen = true;
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Pet rig: " + ex.Message);
        }
        return root;
    }

    /// <summary>The first transform at or below t with the given name.</summary>
    private static Transform Find(Transform t, string name)
    {
        // Searches depth first, checking a node before its children, so with duplicate names the
        // first one met wins; an empty name matches nothing.
        if (t == null || string.IsNullOrEmpty(name)) return null;
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            var found = Find(t.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Reads a four-wide accessor from the binary chunk. Weights stored as integers are
    /// scaled down to 0..1.</summary>
    private static float[] Read(JsonElement root, int accessor, byte[] glb, int bin, bool weights)
    {
        var acc = root.GetProperty("accessors")[accessor];
        int count = acc.GetProperty("count").GetInt32();
        int type = acc.GetProperty("componentType").GetInt32();
        var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];

        // Bytes per component: 2 for codes 5122 and 5123, 4 for 5126, and 1 otherwise.
        int size = type == 5122 || type == 5123 ? 2 : type == 5126 ? 4 : 1;
        int start = bin + (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0)
                        + (acc.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        // Without a stride, the four components are packed back to back, which is 8 bytes per
        // element for 16-bit values.
        int stride = view.TryGetProperty("byteStride", out var st) ? st.GetInt32() : 4 * size;

        var values = new float[count * 4];
        for (int e = 0; e < count; e++)
        {
            for (int k = 0; k < 4; k++)
            {
                // For example, component 2 of element 3 in 16-bit data with a stride of 8 is at
                // start + 24 + 4.
                int at = start + e * stride + k * size;
                float value;
                if (type == 5123) value = BitConverter.ToUInt16(glb, at);
                else if (type == 5126) value = BitConverter.ToSingle(glb, at);
                else value = glb[at];
                // Integer weights are scaled to the range 0 to 1, so a byte of 128 gives about
                // 0.502; joint indices keep their raw values.
                if (weights && type != 5126) value /= type == 5123 ? 65535f : 255f;
                values[e * 4 + k] = value;
            }
        }
        return values;
    }
}
