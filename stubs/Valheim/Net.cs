/*
 * Stand-in for Valheim's networking: the session (ZNet, started as server or client), network
 * views and the ZDOs they carry (values under int or string keys, and an owner), the ZDO keys the
 * game uses, and ZPackage, the byte packages that travel between peers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private static bool s_isServer = true;
    /// <summary>This peer's id, drawn once per process.</summary>
    private static readonly long s_uid = new System.Random().NextInt64(1, long.MaxValue);

    /// <summary>Whether the next session starts as the server or as a client of one.</summary>
    public static void SetServer(bool server) => s_isServer = server;

    public static long GetUID() => s_uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => s_isServer;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>An object spawned here gets a new ZDO owned by this peer.</summary>
    private void Awake() => m_zdo = new ZDO(ZNet.GetUID());

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public ZDO(long owner)
    {
        m_owner = owner;
    }

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash) => Get<byte[]>(hash, null);

    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(string name, bool value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, byte[] value) => m_values[hash] = value;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T t ? t : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
