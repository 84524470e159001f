// Stand-in for the game's single-peer networking: ZNet (world time), ZNetScene (prefab registry and
// network instances), ZNetView / ZDO (per-object synced values, always owned locally), ZPackage,
// and the ZSync components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps objects, synced values, prefab lookup, packets and input inside one process, so nothing
/// here sends data to other peers.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine, used for prefab and ZDO keys.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    private static uint s_nextId;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public readonly ZDOID m_uid;
    public int m_prefab;
    private long m_owner;

    public ZDO(long owner)
    {
        m_uid = new ZDOID(owner, ++s_nextId);
        m_owner = owner;
    }

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    private double m_netTime = 2400.0;

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
    /// <summary>
    /// This always returns 1. In the game it is the local peer's session ID, and so ZDO.IsOwner
    /// here holds for every ZDO unless SetOwner gives another value.
    /// </summary>
    public static long GetUID() => 1L;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    /// <summary>Removes the object's ZDO and destroys it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO is dropped whoever owns it. The game's version hands a ZDO to its ZDO manager
        // for destruction only when this peer owns it.
        if (view != null && view.GetZDO() != null) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;

    /// <summary>An instance in the running scene gets a ZDO owned by this peer.</summary>
    private void Awake()
    {
        if (ZNetScene.instance == null) return;
        // m_persistent, m_distant and m_type are not copied into the new ZDO, although the game's
        // ZNetView does copy them when it creates one.
        m_zdo = new ZDO(ZNet.GetUID()) { m_prefab = ItemDrop.GetPrefabName(name).GetStableHashCode() };
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy() => ResetZDO();

    internal void ResetZDO()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());
}

public class ZSyncTransform : MonoBehaviour
{
    /// <summary>
    /// These fields only hold settings. Unlike the game's component, nothing here reads or writes
    /// the transform each frame.
    /// </summary>
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>(true);

    /// <summary>
    /// This drives only the local Animator. The game's component also writes the value to the ZDO
    /// so that other peers see it.
    /// </summary>
    public void SetBool(string name, bool value) => m_animator?.SetBool(name, value);
    public void SetTrigger(string name) => m_animator?.SetTrigger(name);
    public void SetFloat(string name, float value) => m_animator?.SetFloat(name, value);
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
}

/// <summary>Stand-in for the game's input layer: buttons are pressed and released by the host.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, (bool down, int changedFrame)> s_buttons = new Dictionary<string, (bool, int)>();

    /// <summary>Presses or releases a button; the change is seen from the next frame on.</summary>
    public static void SetButton(string name, bool down)
    {
        if (s_buttons.TryGetValue(name, out var state) && state.down == down) return;
        s_buttons[name] = (down, Time.frameCount + 1);
    }

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var s) && s.down;
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var s) && s.down && s.changedFrame == Time.frameCount;
}
