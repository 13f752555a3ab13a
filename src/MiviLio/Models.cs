/*
 * Shared pieces for the mod's models. Mat hands out one lit material per key, made the first time
 * the key is asked for and reused after that, so every bowl or every lab shares one material.
 * Root is a hidden holder kept across scene loads; the supply templates are built under it, so
 * they exist without showing up in the world.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MiviLio;

/// <summary>Materials and the template holder shared by the mod's models.</summary>
internal static class Models
{
    private static readonly Dictionary<string, Material> Mats = new();
    private static GameObject _root;

    /// <summary>The material for key, made on first use with the game's lit shader in colour c.
    /// Later calls with the same key return it unchanged, whatever colour they pass.</summary>
    public static Material Mat(string key, Color c, float metallic = 0f, float smooth = 0.5f)
    {
        // A material the engine has unloaded compares equal to null and is made again.
        if (Mats.TryGetValue(key, out var m) && m != null) return m;
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find("Standard");
        m = new Material(shader) { name = "MiviLio_" + key, color = c };
        // URP's Lit reads _BaseColor and _Smoothness, the built-in Standard _Color and _Glossiness.
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Metallic", metallic);
        m.SetFloat("_Smoothness", smooth);
        m.SetFloat("_Glossiness", smooth);
        // The cache holds it, so unloading unused assets on a scene change must leave it alone.
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Mats[key] = m;
        return m;
    }

    /// <summary>The holder the supply templates are built under: inactive, so nothing under it is
    /// drawn or updated, and kept across scene loads. It is made again if it has been destroyed.</summary>
    public static Transform Root
    {
        get
        {
            if (_root == null)
            {
                _root = new GameObject("MiviLio_Models");
                _root.SetActive(false);
                Object.DontDestroyOnLoad(_root);
            }
            return _root.transform;
        }
    }
}
