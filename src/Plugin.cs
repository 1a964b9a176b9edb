/*
 * Adds a stone floor piece, built with the hammer, that carries a WarpPad component and a rune
 * decal, and attaches a WarpService to the network scene through a Harmony postfix on
 * ZNetScene.Awake. Plugin.Awake subscribes RegisterPiece to the vanilla-prefabs event, because
 * both the cloned floor and the Vegvisir rune meshes come from vanilla prefabs. RegisterPiece then
 * unsubscribes so it runs once. Each WarpPad that has a valid network view joins the static Live
 * list, which Find searches by ZDO id. The pad keeps its pair name in its ZDO under TagKey, and
 * only the owner writes it, through an RPC.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;


namespace ValheimQuickWarp {
  [BepInPlugin(Guid, "Valheim Quick Warp", Version)]
  [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
  public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "pl.valheimquickwarp";
    public const string Version = "0.1.0";
    public const string PrefabName = "qw_stone_floor_2x2";
    public const string TagKey = "qw_pair_tag";
    public const float Range = 30f;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; Log dereferences it, so Log may only be called while
    /// the plugin is alive.
    /// </summary>
    internal static Plugin Instance;
    Harmony harmony;

    void Awake() {
      Instance = this;
      // Runs later, once vanilla prefabs exist, since the piece clones stone_floor_2x2 and
      // RuneVisual looks up the Vegvisir prefabs.
      PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
      harmony = new Harmony(Guid);
      harmony.PatchAll();
      Logger.LogInfo("Quick Warp " + Version + ": zasieg 30 m; wymagany na serwerze i klientach.");
    }

    void RegisterPiece() {
      var config = new PieceConfig {
        Name = "Kamień szybkiego przejścia",
        Description = "Wejdź na płytę, aby przejść do sparowanej płyty. Zasięg: 30 m. E: nazwa pary.",
        PieceTable = "Hammer",
        Category = "BuildingStone",
        CraftingStation = "piece_stonecutter",
        Requirements = new RequirementConfig[] { new RequirementConfig("Stone", 6, 0, true), new RequirementConfig("GreydwarfEye", 2, 0, true) }
      };
      var piece = new CustomPiece(PrefabName, "stone_floor_2x2", config);
      // Both components are added to the prefab, not to placed copies, so every built pad has
      // them; WarpPad.Awake later finds the "qw_runes" child that AddTo creates.
      piece.PiecePrefab.AddComponent<WarpPad>();
      RuneVisual.AddTo(piece.PiecePrefab);
      // If this throws, the unsubscribe below is skipped and the handler stays attached.
      if (!PieceManager.Instance.AddPiece(piece)) {
        throw new InvalidOperationException("Nie udało się zarejestrować płyty Quick Warp.");
      }
      // Removing the handler keeps a later raise of the event from registering the piece a second
      // time.
      PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
    }

    internal static void Log(string message) {
      Instance.Logger.LogInfo(message);
    }

    void OnDestroy() {
      PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
      // Passing the id removes only the patches made under this Harmony instance.
      harmony?.UnpatchAll(Guid);
      Instance = null;
    }
  }

  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  static class SceneStart {
    static void Postfix(ZNetScene __instance) {
      // The guard keeps a repeated Awake on the same object from adding a second WarpService.
      if (!__instance.GetComponent<WarpService>()) {
        __instance.gameObject.AddComponent<WarpService>();
      }
    }
  }

  static class RuneVisual {
    internal static void AddTo(GameObject pad) {
      // Finds the highest top of the solid colliders in the pad's local space, so the runes sit on
      // the walking surface; starting at 0 keeps them from dropping below the pivot.
      float top = 0f;
      foreach (var collider in pad.GetComponentsInChildren<Collider>(true)) {
        if (!collider.isTrigger) {
          top = Mathf.Max(top, pad.transform.InverseTransformPoint(collider.bounds.max).y);
        }
      }
      var go = new GameObject("qw_runes");
      go.transform.SetParent(pad.transform, false);
      // The 0.008 lift keeps the decal from z-fighting with the stone surface.
      go.transform.localPosition = new Vector3(0f, top + 0.008f, 0f);
      go.layer = pad.layer;
      var filter = go.AddComponent<MeshFilter>();
      var renderer = go.AddComponent<MeshRenderer>();
      if (TryVanillaRune(out var runeMesh, out var runeMaterial)) {
        filter.sharedMesh = runeMesh;
        renderer.sharedMaterial = runeMaterial;
        Plugin.Log("Runy: wykorzystano płaski mesh oznaczenia Vegvisira.");
      } else {
        filter.sharedMesh = MakeRuneRing();
        MeshRenderer stone = pad.GetComponentInChildren<MeshRenderer>();
        // The stone material is copied, so the recolouring below leaves the shared stone floor
        // material untouched; with no renderer or material the piece cannot get runes and
        // registration fails.
        runeMaterial = stone && stone.sharedMaterial ? new Material(stone.sharedMaterial) : null;
        if (!runeMaterial) {
          throw new InvalidOperationException("Brak materiału kamiennej płyty.");
        }
        runeMaterial.name = "qw_rune_material";
        // A white base texture, no normal map and blue emission turn the stone shader into a flat
        // glowing tint; these are the same colours SetStatus uses for a paired pad.
        if (runeMaterial.HasProperty("_MainTex")) {
          runeMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
        }
        if (runeMaterial.HasProperty("_BumpMap")) {
          runeMaterial.SetTexture("_BumpMap", null);
        }
        runeMaterial.EnableKeyword("_EMISSION");
        runeMaterial.SetColor("_Color", new Color(0.25f, 0.7f, 1f));
        runeMaterial.SetColor("_EmissionColor", new Color(0.1f, 0.55f, 0.9f));
        renderer.sharedMaterial = runeMaterial;
        Plugin.Log("Runy: brak osobnego mesha Vegvisira; użyto proceduralnego kręgu runicznego i materiału gry.");
      }
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
    }

    static bool TryVanillaRune(out Mesh mesh, out Material material) {
      mesh = null;
      material = null;
      // Prefabs are tried in this order, and the first child renderer that passes every check
      // wins.
      string[] prefabs = { "Vegvisir_Eikthyr", "Vegvisir_GDKing", "Vegvisir_Bonemass", "Vegvisir_DragonQueen", "Vegvisir_GoblinKing" };
      foreach (string prefabName in prefabs) {
        GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
        if (!prefab) {
          continue;
        }
        foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) {
          string name = renderer.name.ToLowerInvariant();
          if (!name.Contains("rune") && !name.Contains("symbol")) {
            continue;
          }
          MeshFilter source = renderer.GetComponent<MeshFilter>();
          // The vertices are read back below, so the mesh must be readable; one material is
          // required because only that one is copied.
          if (!source || !source.sharedMesh || !source.sharedMesh.isReadable || renderer.sharedMaterials.Length != 1) {
            continue;
          }
          Mesh original = source.sharedMesh;
          Bounds bounds = original.bounds;
          Vector3 size = bounds.size;
          // depth is the index of the thinnest bounds axis. For a size of (2, 0.05, 1.5), x is not
          // below y, y is below z, so depth = 1, axisA = 2, axisB = 0 and span = 2.
          int depth = size.x < size.y ? (size.x < size.z ? 0 : 2) : (size.y < size.z ? 1 : 2);
          int axisA = (depth + 1) % 3;
          int axisB = (depth + 2) % 3;
          float span = Mathf.Max(size[axisA], size[axisB]);
          // Rejects meshes under 1 cm across or thicker than a tenth of their span; in the example
          // 0.05 ≤ 0.2 passes.
          if (span < 0.01f || size[depth] > span * 0.1f) {
            continue;
          }
          var vertices = original.vertices;
          for (int i = 0; i < vertices.Length; i++) {
            Vector3 point = vertices[i] - bounds.center;
            // Centres each vertex and scales it so the longest side becomes 1.55 units, laid flat
            // in local XZ. A point 1 unit from centre on axisA maps to x = 1 / 2 × 1.55 = 0.775.
            vertices[i] = new Vector3(point[axisA] / span * 1.55f, 0f, point[axisB] / span * 1.55f);
          }
          var sourceTriangles = original.triangles;
          // Each triangle is copied once more with its winding reversed, on a second copy of the
          // vertices, so the flattened mesh shows from both sides whatever the source facing was
          // and the two faces' normals do not cancel; the vertex and index counts double.
          var triangles = new int[sourceTriangles.Length * 2];
          Array.Copy(sourceTriangles, triangles, sourceTriangles.Length);
          for (int i = 0; i < sourceTriangles.Length; i += 3) {
            triangles[sourceTriangles.Length + i] = sourceTriangles[i + 2] + vertices.Length;
            triangles[sourceTriangles.Length + i + 1] = sourceTriangles[i + 1] + vertices.Length;
            triangles[sourceTriangles.Length + i + 2] = sourceTriangles[i] + vertices.Length;
          }
          // The second vertex and UV copies are what the offset indices above point at.
          mesh = new Mesh { name = "qw_vanilla_runes", vertices = vertices.Concat(vertices).ToArray(), uv = original.uv.Concat(original.uv).ToArray(), triangles = triangles };
          mesh.RecalculateNormals();
          mesh.RecalculateBounds();
          material = new Material(renderer.sharedMaterials[0]) { name = "qw_vanilla_rune_material" };
          return true;
        }
      }
      return false;
    }

    static Mesh MakeRuneRing() {
      var vertices = new List<Vector3>();
      var triangles = new List<int>();
      // Adds one thin rectangle from a to b, width wide, by pushing both ends sideways along the
      // perpendicular, as four vertices and two triangles.
      Action<Vector2, Vector2, float> quad = (a, b, width) => {
        Vector2 direction = (b - a).normalized;
        Vector2 offset = new Vector2(-direction.y, direction.x) * (width * 0.5f);
        int start = vertices.Count;
        foreach (var point in new[] { a + offset, b + offset, b - offset, a - offset }) {
          vertices.Add(new Vector3(point.x, 0f, point.y));
        }
        triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
      };
      // Two circles of radius 0.77 and 0.53 at 96 segments each give 192 quads.
      for (int ring = 0; ring < 2; ring++) {
        float radius = ring == 0 ? 0.77f : 0.53f;
        for (int i = 0; i < 96; i++) {
          float a0 = i * Mathf.PI * 2f / 96f;
          float a1 = (i + 1) * Mathf.PI * 2f / 96f;
          quad(new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * radius, new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * radius, 0.018f);
        }
      }
      // Sixteen glyphs sit on radius 0.65 between the rings. Each has a radial stem 0.15 long, a
      // diagonal stroke and a third stroke chosen by i % 3, which makes 48 quads. That gives 240
      // quads in all: 960 vertices and 1440 indices, inside the 16-bit index limit.
      for (int i = 0; i < 16; i++) {
        float angle = i * Mathf.PI * 2f / 16f;
        Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        Vector2 tangent = new Vector2(-direction.y, direction.x);
        Vector2 center = direction * 0.65f;
        quad(center - direction * 0.075f, center + direction * 0.075f, 0.017f);
        quad(center + direction * 0.075f, center + tangent * 0.047f, 0.017f);
        if (i % 3 == 0) {
          quad(center, center - direction * 0.045f + tangent * 0.047f, 0.017f);
        } else if (i % 3 == 1) {
          quad(center + direction * 0.075f, center - tangent * 0.047f, 0.017f);
        } else {
          quad(center, center - direction * 0.055f - tangent * 0.047f, 0.017f);
        }
      }
      var mesh = new Mesh { name = "qw_procedural_rune_ring", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
      mesh.RecalculateNormals();
      mesh.RecalculateBounds();
      return mesh;
    }
  }

  /// <summary>
  /// Pad behaviour: hover text, renaming the pair, a test of whether a player is on the pad, and
  /// the rune colour that shows the pairing state.
  /// </summary>
  public sealed class WarpPad : MonoBehaviour, Hoverable, Interactable, TextReceiver {
    internal static readonly List<WarpPad> Live = new List<WarpPad>();
    internal ZNetView View;
    /// <summary>
    /// Top and Center are measured once, in Awake, in world space.
    /// </summary>
    internal float Top;
    internal Vector3 Center;
    internal bool Supported;
    /// <summary>
    /// Shown in the hover text until SetStatus replaces it.
    /// </summary>
    string status = "Ustaw nazwę pary";
    readonly List<Collider> floors = new List<Collider>();
    Renderer rune;
    MaterialPropertyBlock properties;

    void Awake() {
      View = GetComponent<ZNetView>();
      // Without a valid view the pad registers no RPC and stays out of Live, and Valid stays
      // false.
      if (!View || !View.IsValid()) {
        return;
      }
      View.Register<string>("QW_SetTag", SetTagRpc);
      foreach (var collider in GetComponentsInChildren<Collider>()) {
        if (!collider.isTrigger) {
          floors.Add(collider);
        }
      }
      // Merges the bounds of all solid colliders; Center is their horizontal middle raised to the
      // highest top.
      float top = float.NegativeInfinity;
      Bounds bounds = default;
      bool empty = true;
      foreach (var floor in floors) {
        if (empty) {
          bounds = floor.bounds;
          empty = false;
        } else {
          bounds.Encapsulate(floor.bounds);
        }
        top = Mathf.Max(top, floor.bounds.max.y);
      }
      Top = top;
      Center = new Vector3(bounds.center.x, top, bounds.center.z);
      // A dot product above 0.995 allows a tilt of about 5.7°; a pad with no solid collider is
      // never supported.
      Supported = !empty && Vector3.Dot(transform.up, Vector3.up) > 0.995f;
      Transform runes = transform.Find("qw_runes");
      if (runes) {
        rune = runes.GetComponent<Renderer>();
      }
      properties = new MaterialPropertyBlock();
      // Starts in the dim, unpaired look.
      SetStatus(status, false);
      Live.Add(this);
    }

    void OnDestroy() {
      Live.Remove(this);
    }

    internal bool Valid {
      get { return View && View.IsValid() && Supported; }
    }

    internal ZDOID Id {
      // Reads the ZDO without checks, so callers test Valid first, as Find does.
      get { return View.GetZDO().m_uid; }
    }

    public string GetText() {
      return View && View.IsValid() ? View.GetZDO().GetString(Plugin.TagKey, "") : "";
    }

    public float GetHoverOffset() {
      return 0f;
    }

    public string GetHoverName() {
      return "Kamień szybkiego przejścia";
    }

    public string GetHoverText() {
      string tag = GetText();
      return GetHoverName() + "\nPara: " + (tag.Length == 0 ? "—" : tag) + "\n" + (Supported ? status : "Płyta musi leżeć poziomo") + "\n[<color=yellow><b>$KEY_Use</b></color>] Nazwa pary";
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
      if (hold || !View || !View.IsValid()) {
        return false;
      }
      // Ward check; without access the prompt never opens.
      if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) {
        return false;
      }
      // The text dialog later calls SetText on this pad.
      TextInput.instance.RequestText(this, "Nazwa pary (dokładnie dwie płyty)", 32);
      return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
      return false;
    }

    public void SetText(string text) {
      // Access is checked again because the name arrives after the dialog, when conditions may
      // have changed.
      if (!View || !View.IsValid() || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) {
        return;
      }
      View.InvokeRPC("QW_SetTag", Normalize(text));
    }

    void SetTagRpc(long sender, string text) {
      // Only the ZDO owner writes, and it normalizes again because the RPC text may come from any
      // peer.
      if (!View || !View.IsValid() || !View.IsOwner()) {
        return;
      }
      View.GetZDO().Set(Plugin.TagKey, Normalize(text));
    }

    /// <summary>
    /// Trims, then drops control characters and angle brackets so the name cannot inject rich-text
    /// tags into the hover line, then keeps at most 32 characters. For example, "  &lt;b&gt;Dom\n "
    /// becomes "bDom".
    /// </summary>
    internal static string Normalize(string text) {
      text = (text ?? "").Trim();
      var builder = new StringBuilder();
      foreach (char c in text) {
        if (!char.IsControl(c) && c != '<' && c != '>') {
          builder.Append(c);
        }
      }
      return builder.ToString(0, Math.Min(builder.Length, 32));
    }

    /// <summary>
    /// Two tests. Standing (strict): within 0.93 of centre on local x and z, a height of -0.12 to
    /// 0.28 above Top, grounded, and a ray that hits this pad's own collider. Loose: within 1.18
    /// and no lower than 0.3 below Top, with no upper limit. A grounded player 0.3 above Top
    /// therefore fails the strict test but passes the loose one.
    /// </summary>
    internal bool Contains(Player player, bool standing) {
      if (!Valid) {
        return false;
      }
      Vector3 local = transform.InverseTransformPoint(player.transform.position);
      Vector3 topLocal = transform.InverseTransformPoint(Center);
      if (Mathf.Abs(local.x - topLocal.x) > (standing ? 0.93f : 1.18f) || Mathf.Abs(local.z - topLocal.z) > (standing ? 0.93f : 1.18f)) {
        return false;
      }
      float height = player.transform.position.y - Top;
      if (!standing) {
        return height >= -0.3f;
      }
      if (height < -0.12f || height > 0.28f || !player.IsOnGround()) {
        return false;
      }
      RaycastHit hit;
      // The ray starts 0.2 above the feet and reaches 0.3 below them.
      if (!Physics.Raycast(player.transform.position + Vector3.up * 0.2f, Vector3.down, out hit, 0.5f, WarpService.SolidMask, QueryTriggerInteraction.Ignore)) {
        return false;
      }
      // Requiring one of this pad's colliders rules out standing on a neighbouring piece inside
      // the footprint.
      return floors.Contains(hit.collider);
    }

    /// <summary>
    /// A property block recolours only this renderer, so other pads sharing the material keep their
    /// own look.
    /// </summary>
    internal void SetStatus(string message, bool paired) {
      status = message;
      if (!rune) {
        return;
      }
      properties.SetColor("_Color", paired ? new Color(0.25f, 0.7f, 1f) : new Color(0.2f, 0.28f, 0.32f));
      properties.SetColor("_EmissionColor", paired ? new Color(0.1f, 0.55f, 0.9f) : Color.black);
      rune.SetPropertyBlock(properties);
    }

    /// <summary>
    /// A linear scan that skips destroyed or invalid entries; returns null when nothing matches.
    /// </summary>
    internal static WarpPad Find(ZDOID id) {
      foreach (var pad in Live) {
        if (pad && pad.Valid && pad.Id == id) {
          return pad;
        }
      }
      return null;
    }
  }
}
