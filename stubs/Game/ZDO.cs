// Stand-in for the game's world objects' data (ZDO) and their ids (ZDOID): values kept by the hash
// of their name, an owner (the session that simulates the object), a revision that grows with each
// change, position, rotation and prefab; written to and read from a ZPackage whole. Also the hashes
// the game keeps its values under (ZDOVars), the stable string hash (StringExtensionMethods), the
// small integer vectors (Vector2i, Vector2s) and the simulation distance (SimulationDistance).
using System;
using System.Collections.Generic;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;

    private readonly Dictionary<int, object> m_values = new();
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private bool m_destroyed;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    /// <summary>Whether this session owns it; follows SetOwner and may be set by hand.</summary>
    public bool Owner { get; set; }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }

    /// <summary>Whether an instance of it exists in the scene.</summary>
    public bool Created { get; set; }

    public uint DataRevision { get; private set; }

    public bool IsValid() => !m_destroyed;

    internal void Destroyed() => m_destroyed = true;

    public long GetOwner() => m_owner;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => Owner;

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        Owner = uid != 0L && uid == ZDOMan.GetSessionID();
    }

    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);

    /// <summary>Kept as an int, 1 or 0.</summary>
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);

    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);

    /// <summary>Null when none is kept.</summary>
    public byte[] GetByteArray(int hash) => Get<byte[]>(hash, null);

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation.x);
        pkg.Write(m_rotation.y);
        pkg.Write(m_rotation.z);
        pkg.Write(m_rotation.w);
        pkg.Write(m_owner);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write(DataRevision);
        pkg.Write(m_values.Count);
        foreach (var pair in m_values)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case float f: pkg.Write((byte)0); pkg.Write(f); break;
                case int i: pkg.Write((byte)1); pkg.Write(i); break;
                case long l: pkg.Write((byte)2); pkg.Write(l); break;
                case string s: pkg.Write((byte)3); pkg.Write(s); break;
                case byte[] b: pkg.Write((byte)4); pkg.Write(b); break;
                case Vector3 v: pkg.Write((byte)5); pkg.Write(v); break;
            }
        }
    }

    /// <summary>Reads what Serialize wrote (after the id, which the caller read) over this one's data.</summary>
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = new Quaternion(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        var owner = pkg.ReadLong();
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        var revision = pkg.ReadUInt();
        m_values.Clear();
        for (var count = pkg.ReadInt(); count > 0; count--)
        {
            var hash = pkg.ReadInt();
            m_values[hash] = pkg.ReadByte() switch
            {
                0 => pkg.ReadSingle(),
                1 => pkg.ReadInt(),
                2 => pkg.ReadLong(),
                3 => pkg.ReadString(),
                4 => pkg.ReadByteArray(),
                5 => (object)pkg.ReadVector3(),
                _ => throw new ArgumentException("Unknown ZDO value type."),
            };
        }
        SetOwner(owner);
        DataRevision = Math.Max(revision, DataRevision + 1);
    }

    private void Put<T>(int hash, T value)
    {
        if (m_values.TryGetValue(hash, out var old) && Equals(old, value)) return;
        m_values[hash] = value;
        DataRevision++;
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out var value) && value is T typed ? typed : defaultValue;

    public override string ToString() => m_uid.ToString();
}

/// <summary>The hashes of the names the game keeps its objects' values under.</summary>
public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_snow = "snow".GetStableHashCode();
    public static readonly int s_preSnow = "preSnow".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
}

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text in every run (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This hash differs from the game's own, which is not FNV-1a but mixes even- and
            // odd-placed characters in two separate sums. As a result, every number made here, the
            // ZDOVars included, differs from the key the game keeps the same name under.
            var hash = 2166136261u;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => (x, y).GetHashCode();
    public override string ToString() => $"({x}, {y})";
}

/// <summary>A zone's coordinates.</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => (x, y).GetHashCode();
    public override string ToString() => $"({x}, {y})";
}

/// <summary>How many zones around a player are simulated (near) and shown from afar (far).</summary>
public readonly struct SimulationDistance
{
    public SimulationDistance(int near, int far, bool classic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IsClassic = classic;
    }

    public int NearSimulationDistance { get; }
    public int FarSimulationDistance { get; }
    public bool IsClassic { get; }
}
