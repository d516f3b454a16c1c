// Stand-in for the game's world and terrain: biomes by place, heightmaps with their paint mask,
// terrain operations and the terrain compiler that stores and renders paint.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The world's biomes lie in 100 m bands along x, in this order, from x = 0.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance = new();
    private static readonly Heightmap.Biome[] Bands =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    public Heightmap.Biome GetBiome(float x, float z)
    {
        // The biome here comes only from fixed 100 m bands along x: x = 550 gives floor(5.5) = 5,
        // the Mistlands, and any x below 0 or from 800 on gives Ocean. The game instead picks
        // biomes from the distance to the world centre and from noise.
        int band = (int)Math.Floor(x / 100f);
        return band >= 0 && band < Bands.Length ? Bands[band] : Heightmap.Biome.Ocean;
    }

    /// <summary>The middle of a biome's band.</summary>
    public static Vector3 BiomeCenter(Heightmap.Biome biome) => new(Array.IndexOf(Bands, biome) * 100f + 50f, 0f, 0f);
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new();
    public int m_width = 32;
    public float m_scale = 1f;
    private Texture2D m_paintMask;

    private void Awake()
    {
        s_heightmaps.Add(this);
        m_paintMask = new Texture2D(m_width + 1, m_width + 1);
        Regenerate();
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => new(s_heightmaps);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(map =>
        Math.Abs(point.x - map.transform.position.x) <= map.m_width * map.m_scale / 2f &&
        Math.Abs(point.z - map.transform.position.z) <= map.m_width * map.m_scale / 2f);

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        WorldGenerator.instance.GetBiome(point.x, point.z);

    /// <summary>How much vegetation the ground carries: little in the Mistlands, much elsewhere.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetVegetationMask(Vector3 point) => GetBiome(point) == Biome.Mistlands ? 0.1f : 0.8f;

    public Texture2D GetPaintMask() => m_paintMask;

    /// <summary>The vertex at a world point, the inverse of vertex x → centre + (x - width/2 - 0.5)·scale.</summary>
    public void WorldToVertex(Vector3 point, out int x, out int y)
    {
        x = (int)Math.Round((point.x - transform.position.x) / m_scale + m_width / 2 + 0.5f);
        y = (int)Math.Round((point.z - transform.position.z) / m_scale + m_width / 2 + 0.5f);
    }

    public Color GetPaint(Vector3 point)
    {
        WorldToVertex(point, out int x, out int y);
        return m_paintMask.GetPixel(x, y);
    }

    internal static Color PaintColor(TerrainModifier.PaintType type) => type switch
    {
        TerrainModifier.PaintType.Dirt => new Color(1f, 0f, 0f, 0.5f),
        TerrainModifier.PaintType.Cultivate => new Color(0f, 0.8f, 0f, 0.5f),
        TerrainModifier.PaintType.Paved => new Color(0f, 0f, 1f, 0.5f),
        _ => Color.clear
    };

    /// <summary>Re-renders the terrain: its modifiers' paint, then the compiler's stored paint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Poke(bool delayed) => Regenerate();

    private void Regenerate()
    {
        for (int y = 0; y <= m_width; y++)
            for (int x = 0; x <= m_width; x++)
                m_paintMask.SetPixel(x, y, Color.clear);
        foreach (TerrainModifier modifier in TerrainModifier.s_instances)
            if (modifier.m_paintCleared && FindHeightmap(modifier.transform.position) == this)
                PaintCleared(modifier.transform.position, modifier.m_paintRadius, modifier.m_paintType, false, false);
        TerrainComp compiler = GetComponent<TerrainComp>();
        if (compiler)
            compiler.ApplyToHeightmap(this);
    }

    /// <summary>Paints the ground within the radius straight into the paint mask.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck, bool apply)
    {
        WorldToVertex(worldPos, out int centerX, out int centerY);
        int reach = (int)Math.Ceiling(radius / m_scale);
        Color color = PaintColor(paintType);
        for (int y = centerY - reach; y <= centerY + reach; y++)
            for (int x = centerX - reach; x <= centerX + reach; x++)
                if ((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY) <= reach * reach)
                    m_paintMask.SetPixel(x, y, color);
    }
}

/// <summary>A terrain modifier of the older kind, painted by the heightmap itself each time it renders.</summary>
public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
    public static readonly List<TerrainModifier> s_instances = new();
    public bool m_paintCleared = true;
    public PaintType m_paintType = PaintType.Dirt;
    public float m_paintRadius = 2f;

    private void Awake()
    {
        s_instances.Add(this);
        Heightmap.FindHeightmap(transform.position)?.Poke(false);
    }

    private void OnDestroy() => s_instances.Remove(this);
}

/// <summary>A placed terrain operation: the compiler stores it, and the object goes away.</summary>
public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new();

    private void Awake()
    {
        // Only the paint part of an operation is carried out in this stub. The game's terrain
        // operations also level, raise and smooth the ground.
        TerrainComp.FindTerrainCompiler(transform.position)?.DoOperation(transform.position, m_settings);
        Destroy(gameObject);
    }

    [Serializable]
    public class Settings
    {
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType = TerrainModifier.PaintType.Cultivate;
        public float m_paintRadius = 2f;
    }
}

/// <summary>Keeps the paint that terrain operations left on one heightmap, a row of width + 1 per vertex row.</summary>
public class TerrainComp : MonoBehaviour
{
    /// <summary>
    /// The stored paint lives only in this component's memory. The game's terrain compiler also
    /// keeps height changes and saves its data with its networked object.
    /// </summary>
    private Heightmap m_hmap;
    private int m_width;
    private Color[] m_paintMask;
    private bool[] m_modifiedPaint;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_width = m_hmap.m_width;
        m_paintMask = new Color[(m_width + 1) * (m_width + 1)];
        m_modifiedPaint = new bool[m_paintMask.Length];
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Heightmap map = Heightmap.FindHeightmap(point);
        if (!map)
            return null;
        return map.GetComponent<TerrainComp>() ?? map.gameObject.AddComponent<TerrainComp>();
    }

    public void DoOperation(Vector3 point, TerrainOp.Settings settings)
    {
        if (settings.m_paintCleared)
            PaintCleared(point, settings.m_paintRadius, settings.m_paintType, false, false);
        m_hmap.Poke(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck, bool apply)
    {
        m_hmap.WorldToVertex(worldPos, out int centerX, out int centerY);
        int reach = (int)Math.Ceiling(radius / m_hmap.m_scale);
        Color color = Heightmap.PaintColor(paintType);
        for (int y = Math.Max(0, centerY - reach); y <= Math.Min(m_width, centerY + reach); y++)
            for (int x = Math.Max(0, centerX - reach); x <= Math.Min(m_width, centerX + reach); x++)
            {
                if ((x - centerX) * (x - centerX) + (y - centerY) * (y - centerY) > reach * reach)
                    continue;
                int index = y * (m_width + 1) + x;
                m_modifiedPaint[index] = true;
                m_paintMask[index] = color;
            }
    }

    /// <summary>Draws the stored paint into the heightmap's paint mask.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyToHeightmap(Heightmap heightmap)
    {
        Texture2D texture = heightmap.GetPaintMask();
        for (int y = 0; y <= m_width; y++)
            for (int x = 0; x <= m_width; x++)
            {
                int index = y * (m_width + 1) + x;
                if (!m_modifiedPaint[index])
                    continue;
                Color color = m_paintMask[index];
                texture.SetPixel(x, y, color);
            }
    }
}
