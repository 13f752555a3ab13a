/*
 * Loads glTF binary models through GltfLoader and checks what comes out. The embedded placeholder
 * is checked for its parent, its part positions and its mesh against translations read back from
 * the model's own JSON chunk. A missing name must throw with that name in the message. A skinned
 * triangle is built in memory as a GLB and served by patching Res.Open with a Harmony prefix, then
 * checked for bones, weights, winding and mirroring. Each test first calls HostWorld.Reset, so it
 * starts from an empty shared world.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using HarmonyLib;
using MiviLio;
using Stubs;
using UnityEngine;
using Xunit;

namespace Tests;

public class GltfLoaderTests
{
    [Fact]
    public void PlaceholderLoadsWithItsPartsWhereTheFilePutsThem()
    {
        HostWorld.Reset();
        var parent = new GameObject("Parent").transform;
        parent.position = new Vector3(10f, 0f, 5f);

        // The loader puts the model under the given transform, so the test can measure Head's
        // world position through the parent's offset of (10, 0, 5).
        var model = GltfLoader.LoadEmbedded("pet_dog_lab.glb", parent).transform;

        Assert.True(model.parent == parent);
        var body = model.Find("Body");
        var head = body.Find("Head");
        var t = Translation(Embedded("pet_dog_lab.glb"), "Body");
        var h = Translation(Embedded("pet_dog_lab.glb"), "Head");
        // No rotations in the file, so Head's world position is the parent's plus both
        // translations, mirrored in X.
        var want = parent.position + new Vector3(-(t[0] + h[0]), t[1] + h[1], t[2] + h[2]);
        Assert.True(Vector3.Distance(want, head.position) < 1e-4f, head.position.ToString());
        Assert.True(body.GetComponent<MeshRenderer>() != null);
        Assert.Equal(24, body.GetComponent<MeshFilter>().sharedMesh.vertexCount);

        // The legs reach the ground, so the sitting pose can be measured.
        var legs = new[] { body.Find("LegFL"), body.Find("LegFR"), body.Find("LegBL"), body.Find("LegBR") };
        var pose = PetSit.Measure(body, legs, 31f);
        Assert.True(pose.Ok);
        Assert.True(pose.LegLen > 0.2f && pose.LegLen < 0.6f, pose.LegLen.ToString());
    }

    [Fact]
    public void MissingModelThrowsWithItsName()
    {
        HostWorld.Reset();
        var e = Assert.ThrowsAny<Exception>(() => GltfLoader.LoadEmbedded("pet_nope.glb", null));
        Assert.Contains("pet_nope.glb", e.Message);
    }

    private static byte[] _served;

    // Res.Open only reaches the mod's own resources, so the test's file is served by a prefix.
    private static bool ServeTestFile(string name, ref Stream __result)
    {
        if (name != "test_skin.glb") return true;
        __result = new MemoryStream(_served);
        return false;
    }

    [Fact]
    public void SkinnedMeshComesOutWithBoneWeights()
    {
        HostWorld.Reset();
        // One non-indexed triangle on two joints: Root, and Tip one unit above it. Vertex 0 follows
        // Root, vertex 1 Tip, and vertex 2 both by half.
        var bin = new MemoryStream();
        var w = new BinaryWriter(bin);
        // POSITION data: three vertices at (0,0,0), (1,0,0) and (0,1,0), nine floats or 36 bytes,
        // matching bufferView 0.
        foreach (float f in new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 0f }) w.Write(f);
        // JOINTS_0 as unsigned bytes, four per vertex, 12 bytes at offset 36. Vertex 0 uses joint
        // 0, vertex 1 uses joint 1, and vertex 2 uses joints 0 and 1.
        w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0 });
        // WEIGHTS_0 as floats, four per vertex, 48 bytes at offset 48. The buffer ends at 96
        // bytes, the length the JSON declares.
        foreach (float f in new[] { 1f, 0, 0, 0, 1f, 0, 0, 0, 0.5f, 0.5f, 0, 0 }) w.Write(f);
        // Node 0 carries both mesh 0 and skin 0. The skin's joints are nodes 1 and 2, so bone
        // index 1 is Tip. Component types 5126 and 5121 are glTF's float and unsigned byte.
        const string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0,1]}]," +
            "\"nodes\":[{\"name\":\"Skin\",\"mesh\":0,\"skin\":0},{\"name\":\"Root\",\"children\":[2]},{\"name\":\"Tip\",\"translation\":[0,1,0]}]," +
            "\"skins\":[{\"joints\":[1,2]}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0,\"JOINTS_0\":1,\"WEIGHTS_0\":2}}]}]," +
            "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"}," +
            "{\"bufferView\":1,\"componentType\":5121,\"count\":3,\"type\":\"VEC4\"}," +
            "{\"bufferView\":2,\"componentType\":5126,\"count\":3,\"type\":\"VEC4\"}]," +
            "\"bufferViews\":[{\"buffer\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":12},{\"buffer\":0,\"byteOffset\":48,\"byteLength\":48}]," +
            "\"buffers\":[{\"byteLength\":96}]}";
        _served = Glb(json, bin.ToArray());

        var harmony = new Harmony("tests.gltf");
        // The patch stays on only for the try block. UnpatchAll with this id removes it in
        // finally, even when an assert fails.
        harmony.Patch(AccessTools.Method(typeof(Schedule2.Res), "Open"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(GltfLoaderTests), nameof(ServeTestFile))));
        try
        {
            var model = GltfLoader.LoadEmbedded("test_skin.glb", null).transform;
            var skin = model.Find("Skin");
            var smr = skin.GetComponent<SkinnedMeshRenderer>();
            Assert.True(smr != null);
            Assert.True(skin.GetComponent<MeshFilter>() == null);
            Assert.Equal("Tip", smr.bones[1].name);
            var mesh = smr.sharedMesh;
            int[] tris = mesh.GetTriangles(0);
            Vector3[] verts = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            // The file's order 0, 1, 2 comes out as 0, 2, 1.
            Assert.Equal(new[] { 0, 2, 1 }, tris);   // winding flipped for Unity
            // Vertex 1 sits at x = 1 in the file and at -1 after the X mirror.
            Assert.Equal(-1f, verts[1].x);            // X mirrored
            Assert.Equal(3, bw.Length);
            // Vertex 1 is fully bound to bone 1 (Tip). Vertex 2 splits 0.5/0.5 between bone 0 and
            // bone 1.
            Assert.Equal(1, bw[1].boneIndex0);
            Assert.Equal(1f, bw[1].weight0);
            Assert.Equal(0.5f, bw[2].weight0);
            Assert.Equal(1, bw[2].boneIndex1);
        }
        finally
        {
            harmony.UnpatchAll("tests.gltf");
        }
    }

    /// <summary>
    /// Reads a resource stored in the mod's assembly into a byte array, so the test can parse the
    /// same file the loader reads.
    /// </summary>
    private static byte[] Embedded(string name)
    {
        using var s = typeof(GltfLoader).Assembly.GetManifestResourceStream(name);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// In a GLB, the 12-byte header is followed by the JSON chunk's length at offset 12 and its
    /// type at 16, with the JSON text starting at offset 20. Throws ArgumentException when no node
    /// has the name. A matching node without a translation fails inside GetProperty.
    /// </summary>
    private static float[] Translation(byte[] glb, string node)
    {
        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)));
        foreach (var n in doc.RootElement.GetProperty("nodes").EnumerateArray())
            if (n.GetProperty("name").GetString() == node)
                return new[] { n.GetProperty("translation")[0].GetSingle(), n.GetProperty("translation")[1].GetSingle(), n.GetProperty("translation")[2].GetSingle() };
        throw new ArgumentException(node);
    }

    /// <summary>
    /// Writes a GLB with two chunks. The 12-byte header holds the GLB magic, version 2 and the
    /// total length. The JSON and BIN chunks each start with 8 bytes of length and type. The total
    /// is therefore 28 plus both payloads.
    /// </summary>
    private static byte[] Glb(string json, byte[] bin)
    {
        // Pads the JSON with spaces to a multiple of four bytes. For example, 10 characters give
        // (13 / 4) * 4 = 12. The BIN chunk is written unpadded, and 96 is already a multiple of
        // four.
        var js = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0x46546C67u); w.Write(2u); w.Write((uint)(28 + js.Length + bin.Length));
        w.Write((uint)js.Length); w.Write(0x4E4F534Au); w.Write(js);
        w.Write((uint)bin.Length); w.Write(0x004E4942u); w.Write(bin);
        return ms.ToArray();
    }
}
