// Stand-in of the game's world for the ChurchGlass mod: day and sun (EnvMan), Cover, ZoneSystem, one flat meadow with nothing else on it.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The time of day and the light of sun and moon. The day is a fraction 0..1 (0.25 sunrise in the
/// east (+x), 0.5 noon, 0.75 sunset in the west); the sun's path leans m_sunPathTilt degrees to the
/// south (-z). At night the moon, opposite the sun, lights dimly.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Light m_dirLight;
    /// <summary>When set the time stands at m_debugTime.</summary>
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    /// <summary>Set by the mod; the weather is always clear here.</summary>
    public string m_debugEnv;
    public float m_dayLengthSec = 1200f;
    public float m_sunPathTilt = 40f;

    /// <summary>The world clock in seconds; a world starts at noon.</summary>
    [NonSerialized]
    public double m_totalSeconds;

    private void Awake()
    {
        instance = this;
        m_totalSeconds = 0.5 * m_dayLengthSec;
        UpdateSun();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (!m_debugTimeOfDay)
        {
            m_totalSeconds += Time.deltaTime;
        }
        UpdateSun();
    }

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay)
        {
            return Mathf.Repeat(m_debugTime, 1f);
        }
        double days = m_totalSeconds / m_dayLengthSec;
        return (float)(days - Math.Floor(days));
    }

    /// <summary>Stops the clock at a time of day (0..1, 0.5 noon) and lights the world for it at once.</summary>
    public void SetTime(float dayFraction)
    {
        m_debugTimeOfDay = true;
        m_debugTime = Mathf.Repeat(dayFraction, 1f);
        UpdateSun();
    }

    public static bool IsNight()
    {
        if (instance == null)
        {
            return false;
        }
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    /// <summary>The direction towards the sun at a time of day.</summary>
    private Vector3 GetSunDirection(float dayFraction)
    {
        float a = (dayFraction - 0.25f) * 2f * Mathf.PI;
        float tilt = m_sunPathTilt * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(a), Mathf.Sin(a) * Mathf.Cos(tilt), -Mathf.Sin(a) * Mathf.Sin(tilt));
    }

    private void UpdateSun()
    {
        float f = GetDayFraction();
        float height = Mathf.Sin((f - 0.25f) * 2f * Mathf.PI);
        Vector3 toSun = GetSunDirection(f);
        Vector3 toLight;
        float intensity;
        Color color;
        Color ambient;
        if (height >= 0f)
        {
            // Full and white high up, warm and weak near the horizon.
            toLight = toSun;
            intensity = 1.2f * Mathf.Sqrt(height);
            color = Color.Lerp(new Color(1f, 0.62f, 0.38f), new Color(1f, 0.96f, 0.9f), Mathf.Clamp01(height * 1.5f));
            ambient = Color.Lerp(new Color(0.1f, 0.1f, 0.13f), new Color(0.42f, 0.44f, 0.48f), Mathf.Clamp01(height * 2f));
        }
        else
        {
            toLight = -toSun;
            intensity = 0.25f * Mathf.Sqrt(-height);
            color = new Color(0.55f, 0.65f, 0.95f);
            ambient = new Color(0.06f, 0.07f, 0.1f);
        }
        if (m_dirLight != null)
        {
            m_dirLight.transform.rotation = Quaternion.LookRotation(-toLight);
            m_dirLight.intensity = intensity;
            m_dirLight.color = color;
        }
        RenderSettings.ambientLight = ambient;
    }
}

/// <summary>How enclosed a point is: the share of rays from it that hit something, and whether it has a roof.</summary>
public static class Cover
{
    private static Vector3[] s_rays;

    private static Vector3[] Rays()
    {
        if (s_rays == null)
        {
            var list = new List<Vector3> { Vector3.up };
            foreach (float elevation in new[] { 0f, 30f, 60f })
            {
                for (int i = 0; i < 8; i++)
                {
                    list.Add(Quaternion.Euler(-elevation, i * 45f, 0f) * Vector3.forward);
                }
            }
            s_rays = list.ToArray();
        }
        return s_rays;
    }

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float startOffset = 0.5f)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        Vector3[] rays = Rays();
        int blocked = 0;
        foreach (Vector3 dir in rays)
        {
            if (Physics.Raycast(startPos + dir * startOffset, dir, 30f, mask))
            {
                blocked++;
            }
        }
        coverPercentage = (float)blocked / rays.Length;
        underRoof = Physics.Raycast(startPos + Vector3.up * startOffset, Vector3.up, 30f, mask);
    }
}

/// <summary>Settings of a whole world.</summary>
public enum GlobalKeys
{
    NoBuildCost
}

/// <summary>Zones of the world: ground height (by ray onto the terrain); the world's settings are all off.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = -5f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Height of the terrain below (or above) the point; the water level where there is none.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        if (Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, LayerMask.GetMask("terrain")))
        {
            return hit.point.y;
        }
        return m_waterLevel;
    }

    /// <summary>No world setting is ever switched on here.</summary>
    public bool GetGlobalKey(GlobalKeys key)
    {
        return false;
    }
}

/// <summary>The stand-in's world is one flat meadow.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public WorldGenerator()
    {
        instance = this;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return Heightmap.Biome.Meadows;
    }
}

/// <summary>The terrain's component (on the ground object).</summary>
public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        Meadows
    }
}

/// <summary>Places of the world where building is forbidden; the stand-in's meadow has none.</summary>
public static class Location
{
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        return false;
    }
}

/// <summary>Wards that keep others from building and taking down; the stand-in's meadow has none.</summary>
public static class PrivateArea
{
    public static bool CheckAccess(Vector3 point, float radius, bool flash)
    {
        return true;
    }
}

/// <summary>Grass and small plants; the flat meadow of the stand-in grows none, so there is no instance.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public float m_amountScale;

    public void ClearAll()
    {
    }
}

// Natural objects of the world (none are placed in the stand-in's meadow).
public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}
