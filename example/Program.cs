// The host example: it plays the loader that starts the plug-in and the game around it (its
// prefabs, a world run as host, the local player), then reads the player's actions, one a line.
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimQuickWarp;
using Object = UnityEngine.Object;

public static class Host {
  public static readonly Dictionary<string, WarpPad> Plates = new Dictionary<string, WarpPad>();
  public static Player Player;

  // The game's prefabs, from an empty scene, under an inactive root as the game keeps them.
  public static GameObject[] Prefabs() {
    Object.DestroyAll();
    Plates.Clear();
    var root = new GameObject("vanilla");
    root.SetActive(false);
    var floor = Child(root, "stone_floor_2x2");
    floor.layer = LayerMask.NameToLayer("piece");
    floor.AddComponent<ZNetView>();
    floor.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "stone_floor" };
    var stone = new Material { name = "stone" };
    stone.SetTexture("_MainTex", new Texture2D { name = "stone" });
    stone.SetTexture("_BumpMap", new Texture2D { name = "stone_normal" });
    stone.SetColor("_Color", new Color(1f, 1f, 1f));
    stone.SetColor("_EmissionColor", Color.black);
    floor.AddComponent<MeshRenderer>().sharedMaterial = stone;
    var box = floor.AddComponent<BoxCollider>();
    box.center = new Vector3(0f, -0.25f, 0f);
    box.size = new Vector3(2f, 0.5f, 2f);
    var vegvisir = Child(root, "Vegvisir_Eikthyr");
    var rune = Child(vegvisir, "vegvisir_runes");
    var quad = new[] { new Vector3(-0.6f, -0.5f, 0f), new Vector3(0.6f, -0.5f, 0f), new Vector3(0.6f, 0.5f, 0f), new Vector3(-0.6f, 0.5f, 0f) };
    rune.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "runes", vertices = quad, triangles = new[] { 0, 1, 2, 2, 3, 0 } };
    rune.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "rune_glow" };
    return new[] { floor, vegvisir };
  }

  // Adds the plug-in as the loader does, then hands the game's prefabs in.
  public static Plugin Load(GameObject[] prefabs) {
    var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    PrefabManager.Instance.LoadVanilla(prefabs);
    return plugin;
  }

  // Starts a world as host with the local player standing at the origin; his network view comes
  // first, so that each frame his ZDO follows him before the world's behaviours run.
  public static void World() {
    new ZDOMan();
    new ZRoutedRpc();
    var body = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
    body.AddComponent<ZNetView>();
    body.AddComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Interpolate;
    var capsule = body.AddComponent<CapsuleCollider>();
    capsule.center = new Vector3(0f, 0.9f, 0f);
    capsule.radius = 0.4f;
    capsule.height = 1.8f;
    Player = Player.m_localPlayer = body.AddComponent<Player>();
    var scene = new GameObject("_NetScene");
    scene.AddComponent<ZNet>().m_isServer = true;
    scene.AddComponent<ZNetScene>();
  }

  public static WarpPad Place(string name, Vector3 position, float tilt = 0f) {
    var prefab = PrefabManager.Instance.GetPrefab(Plugin.PrefabName);
    return Plates[name] = Object.Instantiate(prefab, position, Quaternion.AngleAxis(tilt, new Vector3(1f, 0f, 0f))).GetComponent<WarpPad>();
  }

  // E on the plate, then typing; false when no dialog opened.
  public static bool Name(WarpPad pad, string text) {
    if (!pad.Interact(Player, false, false)) {
      return false;
    }
    TextInput.instance.OnEnter(text);
    return true;
  }

  public static void Wait(float seconds) {
    for (int frame = 0; frame < Math.Round(seconds * 10f); frame++) {
      Time.RunFrame(0.1f);
    }
  }

  public static PrivateArea Ward(Vector3 position, float radius) {
    var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
    ward.transform.position = position;
    ward.m_radius = radius;
    return ward;
  }

  static GameObject Child(GameObject parent, string name) {
    var child = new GameObject(name);
    child.transform.SetParent(parent.transform, false);
    return child;
  }

  static void Main() {
    Load(Prefabs());
    foreach (var piece in PieceManager.Instance.GetPieces("Hammer")) {
      var config = piece.Config;
      Console.WriteLine("Piece " + piece.PiecePrefab.name + " \"" + config.Name + "\": " + config.PieceTable + "/" + config.Category + " at " + config.CraftingStation
        + ", " + string.Join(", ", config.Requirements.Select(requirement => requirement.Item + " x" + requirement.Amount)));
    }
    World();
    string line;
    while ((line = Console.ReadLine()) != null) {
      var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      if (words.Length > 0) {
        Console.WriteLine("> " + line.Trim() + "\n" + Run(words));
      }
    }
  }

  static string Run(string[] words) {
    Func<int, Vector3> at = i => new Vector3(Number(words[i]), Number(words[i + 1]), Number(words[i + 2]));
    WarpPad pad = null;
    if ((words[0] == "name" || words[0] == "hover") && !Plates.TryGetValue(words[1], out pad)) {
      return "No plate named " + words[1];
    }
    switch (words[0]) {
      case "place":
        Place(words[1], at(2), words.Length > 5 ? Number(words[5]) : 0f);
        return words[1] + " placed at " + at(2);
      case "name":
        return Name(pad, string.Join(" ", words.Skip(2))) ? pad.GetHoverText() : "No access: the dialog did not open";
      case "hover":
        return pad.GetHoverText();
      case "walk":
        Player.transform.position = at(1);
        return "Player at " + Player.transform.position;
      case "wait":
        Wait(Number(words[1]));
        return "Time " + Time.time.ToString("F1", CultureInfo.InvariantCulture) + " s";
      case "where":
        return "Player at " + Player.transform.position;
      case "ward":
        Ward(at(1), Number(words[4]));
        return "Ward at " + at(1) + ", radius " + words[4];
      default:
        return "Unknown command: " + words[0];
    }
  }

  static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
}
