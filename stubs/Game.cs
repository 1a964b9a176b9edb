// Stand-in for the game's own types (global namespace): a world run as host in one process, with
// its ZDOs, network views, routed calls, the local player, wards and the text dialog.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Hoverable {
  string GetHoverText();
  string GetHoverName();
}

public interface Interactable {
  bool Interact(Humanoid user, bool hold, bool alt);
  bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver {
  string GetText();
  void SetText(string text);
}

public class ItemDrop {
  public class ItemData { }
}

public static class StringExtensionMethods {
  // FNV-1a, so that a name hashes alike on every peer and in every run.
  public static int GetStableHashCode(this string text) {
    uint hash = 2166136261;
    foreach (char c in text) {
      hash = (hash ^ c) * 16777619;
    }
    return (int)hash;
  }
}

public readonly record struct ZDOID(long UserID, uint ID) {
  public static readonly ZDOID None = default;
}

public sealed class ZDO {
  public ZDOID m_uid;
  internal long m_owner;
  internal int m_prefab;
  internal bool m_valid = true;
  Vector3 m_position;
  readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

  public bool IsValid() { return m_valid; }

  public int GetPrefab() { return m_prefab; }

  public Vector3 GetPosition() { return m_position; }

  public void SetPosition(Vector3 position) { m_position = position; }

  public string GetString(string name, string defaultValue = "") { return m_strings.TryGetValue(name, out var value) ? value : defaultValue; }

  public void Set(string name, string value) { m_strings[name] = value; }
}

public sealed class ZDOMan {
  public static ZDOMan instance;
  readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
  uint m_nextUid;

  public ZDOMan() { instance = this; }

  internal ZDO CreateNewZDO(Vector3 position, int prefab) {
    var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++m_nextUid), m_owner = ZNet.GetUID(), m_prefab = prefab };
    zdo.SetPosition(position);
    m_objects.Add(zdo.m_uid, zdo);
    return zdo;
  }

  internal void DestroyZDO(ZDO zdo) {
    zdo.m_valid = false;
    m_objects.Remove(zdo.m_uid);
  }

  public ZDO GetZDO(ZDOID id) { return m_objects.TryGetValue(id, out var zdo) ? zdo : null; }

  // The whole world is in memory here, so one call gathers every ZDO of the prefab and is done.
  public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index) {
    int hash = prefab.GetStableHashCode();
    zdos.AddRange(m_objects.Values.Where(zdo => zdo.GetPrefab() == hash));
    return true;
  }
}

public sealed class ZNetPeer {
  public long m_uid;
  public ZDOID m_characterID;
}

public sealed class ZNet : MonoBehaviour {
  public static ZNet instance;
  static readonly long s_uid = Random.Shared.NextInt64(1, long.MaxValue);
  public bool m_isServer;
  public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
  Vector3 m_referencePosition;

  void Awake() { instance = this; }

  void OnDestroy() { instance = null; }

  public static long GetUID() { return s_uid; }

  public bool IsServer() { return m_isServer; }

  public ZNetPeer GetPeer(long uid) { return m_peers.Find(peer => peer.m_uid == uid); }

  // A client's one peer is its server; a server has none.
  public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.FirstOrDefault(); }

  public void SetReferencePosition(Vector3 position) { m_referencePosition = position; }

  public Vector3 GetReferencePosition() { return m_referencePosition; }
}

public sealed class ZNetView : MonoBehaviour {
  ZDO m_zdo;
  readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

  // Only an object placed in a running world gets a ZDO; a prefab never wakes in one.
  void Awake() {
    if (ZDOMan.instance != null) {
      m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
    }
  }

  void Update() {
    if (IsOwner()) {
      m_zdo.SetPosition(transform.position);
    }
  }

  void OnDestroy() {
    if (m_zdo != null) {
      ZDOMan.instance.DestroyZDO(m_zdo);
    }
  }

  public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }

  public bool IsOwner() { return IsValid() && m_zdo.m_owner == ZNet.GetUID(); }

  public ZDO GetZDO() { return m_zdo; }

  public void Register<T>(string name, Action<long, T> handler) { m_functions[name] = (sender, args) => handler(sender, (T)args[0]); }

  // The owner is this process, so the call runs at once.
  public void InvokeRPC(string method, params object[] parameters) {
    if (IsOwner() && m_functions.TryGetValue(method, out var handler)) {
      handler(ZNet.GetUID(), parameters);
    }
  }
}

public sealed class ZRoutedRpc {
  public static ZRoutedRpc instance;
  readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

  public ZRoutedRpc() { instance = this; }

  public void Register<T1, T2>(string name, Action<long, T1, T2> handler) {
    m_functions[name] = (sender, args) => handler(sender, (T1)args[0], (T2)args[1]);
  }

  public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> handler) {
    m_functions[name] = (sender, args) => handler(sender, (T1)args[0], (T2)args[1], (T3)args[2], (T4)args[3]);
  }

  // This process is the only peer: a call to its uid, or to 0, runs its handler at once; a call to any
  // other uid has no one to reach.
  public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) {
    if ((targetPeerID == ZNet.GetUID() || targetPeerID == 0L) && m_functions.TryGetValue(methodName, out var handler)) {
      handler(ZNet.GetUID(), parameters);
    }
  }
}

public sealed class ZNetScene : MonoBehaviour {
  public static ZNetScene instance;

  void Awake() { instance = this; }

  // The whole world is loaded at once here, so every area is ready.
  public bool IsAreaReady(Vector3 point) { return true; }
}

public class Character : MonoBehaviour {
  static readonly int s_groundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
#pragma warning disable CS0169 // The fall state is kept for the mod, which reads and writes it by reflection.
  float m_maxAirAltitude, m_lastGroundTouch, m_fallTimer;
#pragma warning restore CS0169

  public ZDOID GetZDOID() { return GetComponent<ZNetView>().GetZDO().m_uid; }

  public bool IsOwner() { return GetComponent<ZNetView>().IsOwner(); }

  // Grounded while something solid lies within 10 cm under the feet.
  public bool IsOnGround() {
    return Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out _, 0.2f, s_groundMask, QueryTriggerInteraction.Ignore);
  }

  public void SetVelocity(Vector3 velocity) { GetComponent<Rigidbody>().velocity = velocity; }

  // No one dies, dodges, sits or teleports in this stand-in; physics has no contacts, liquids or cloth to reset.
  public bool IsDead() { return false; }

  public bool InIntro() { return false; }

  public bool IsTeleporting() { return false; }

  public bool IsAttached() { return false; }

  public bool InDodge() { return false; }

  void ResetGroundContact() { }

  void InvalidateCachedLiquidDepth() { }

  void ResetCloth() { }
}

public class Humanoid : Character { }

public sealed class Player : Humanoid {
  public static Player m_localPlayer;

  public void StopDoodadControl() { }

  void StopEmote() { }
}

// A ward of someone else's: inside its radius the local player has no access.
public sealed class PrivateArea : MonoBehaviour {
  static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
  public float m_radius = 32f;

  void Awake() { m_allAreas.Add(this); }

  void OnDestroy() { m_allAreas.Remove(this); }

  public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) {
    return !m_allAreas.Any(area => Vector3.Distance(area.transform.position, point) < area.m_radius + radius);
  }
}

public sealed class TextInput {
  public static readonly TextInput instance = new TextInput();
  TextReceiver m_queuedSign;

  public void RequestText(TextReceiver sign, string topic, int charLimit) { m_queuedSign = sign; }

  // The host's typing: the text goes to the receiver that asked for it, and the dialog closes.
  public void OnEnter(string text) {
    m_queuedSign?.SetText(text);
    m_queuedSign = null;
  }
}
