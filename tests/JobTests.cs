/*
 * Tests for the quick-warp plugin, run against the static scene that Host builds. They cover
 * loading and unloading the plugin, registering the build piece, choosing the rune mesh,
 * normalizing pad names, the pair states the server reports, the warp itself, the standing and
 * presence bands, and how queries are throttled. Start has to run before any pad is placed. Named
 * and State build pairs that share the name "brama" and then read the status line a pad reports.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimQuickWarp;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in is one static scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests {
  /// <summary>
  /// Loads the plugin's prefabs into Host and builds a world; the helpers and most tests call this
  /// before placing pads.
  /// </summary>
  static void Start() {
    Host.Load(Host.Prefabs());
    Host.World();
  }

  /// <summary>
  /// Places one pad per position, named P0, P1 and so on, and gives every pad the same name,
  /// "brama". Two positions make a pair, and three exceed what a pair allows.
  /// </summary>
  static WarpPad[] Named(params Vector3[] positions) {
    Start();
    var pads = positions.Select((position, i) => Host.Place("P" + i, position)).ToArray();
    foreach (var pad in pads) {
      Host.Name(pad, "brama");
    }
    return pads;
  }

  /// <summary>
  /// Takes the third line (index 2) of the hover text, which holds the pad's status.
  /// </summary>
  static string Status(WarpPad pad) { return pad.GetHoverText().Split('\n')[2]; }

  // The player stands at the origin, on the first plate; one frame scans and answers his query.
  static string State(params Vector3[] positions) {
    var pad = Named(positions)[0];
    Host.Wait(0.1f);
    return Status(pad);
  }

  /// <summary>
  /// Reads the "qw_runes" child of the registered prefab, so it reflects whichever rune mesh the
  /// last Load chose.
  /// </summary>
  static T Runes<T>() { return PrefabManager.Instance.GetPrefab(Plugin.PrefabName).transform.Find("qw_runes").GetComponent<T>(); }

  /// <summary>
  /// Sends Console output to a StringWriter so that log lines can be asserted on; the original
  /// output is not restored.
  /// </summary>
  static StringWriter Log() {
    var log = new StringWriter();
    Console.SetOut(log);
    return log;
  }

  [Fact]
  public void PluginLogsPatchesAndUnloads() {
    var log = Log();
    var prefabs = Host.Prefabs();
    var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    Assert.Contains("Quick Warp 0.1.0: zasieg 30 m;", log.ToString());
    Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
    Object.Destroy(plugin.gameObject);
    Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
    PrefabManager.Instance.LoadVanilla(prefabs);
    Assert.False(PrefabManager.Instance.GetPrefab(Plugin.PrefabName));
  }

  [Fact]
  public void PieceIsRegisteredOnceAndARefusalThrows() {
    var prefabs = Host.Prefabs();
    Host.Load(prefabs);
    PrefabManager.Instance.LoadVanilla(prefabs);
    var piece = Assert.Single(PieceManager.Instance.GetPieces("Hammer"));
    Assert.Equal("BuildingStone piece_stonecutter", piece.Config.Category + " " + piece.Config.CraftingStation);
    Assert.Equal(new[] { "Stone x6", "GreydwarfEye x2" }, piece.Config.Requirements.Select(r => r.Item + " x" + r.Amount));
    Assert.NotNull(piece.PiecePrefab.GetComponent<BoxCollider>());
    Assert.NotNull(piece.PiecePrefab.GetComponent<WarpPad>());
    new GameObject("second").AddComponent<Plugin>();
    Assert.Throws<InvalidOperationException>(() => PrefabManager.Instance.LoadVanilla(prefabs));
  }

  [Fact]
  public void RunesAreTheFlattenedVegvisirMeshElseTheRingOnTheStoneMaterial() {
    var log = Log();
    Host.Load(Host.Prefabs());
    var mesh = Runes<MeshFilter>().sharedMesh;
    Assert.Equal(("qw_vanilla_runes", 1.55f, 0f), (mesh.name, mesh.bounds.size.x, mesh.bounds.size.y));
    Assert.Equal(new[] { 0, 1, 2, 2, 3, 0, 6, 5, 4, 4, 7, 6 }, mesh.triangles);
    Assert.Contains("Runy: wykorzystano płaski mesh", log.ToString());
    var prefabs = Host.Prefabs();
    Object.Destroy(prefabs[1]);
    Host.Load(prefabs);
    Assert.Equal(960, Runes<MeshFilter>().sharedMesh.vertices.Length);
    var material = Runes<Renderer>().sharedMaterial;
    Assert.Equal((Texture2D.whiteTexture, null), (material.GetTexture("_MainTex"), material.GetTexture("_BumpMap")));
    Assert.True(material.IsKeywordEnabled("_EMISSION"));
    Assert.Equal(new Color(0.1f, 0.55f, 0.9f), material.GetColor("_EmissionColor"));
    prefabs = Host.Prefabs();
    Object.Destroy(prefabs[1]);
    prefabs[0].GetComponent<Renderer>().sharedMaterials = new Material[0];
    Assert.Throws<InvalidOperationException>(() => Host.Load(prefabs));
  }

  [Theory]
  [InlineData("thick")]
  [InlineData("unreadable")]
  [InlineData("two materials")]
  [InlineData("named otherwise")]
  public void OnlyAFlatReadableOneMaterialRuneMeshIsTaken(string fault) {
    var prefabs = Host.Prefabs();
    var rune = prefabs[1].GetComponentInChildren<MeshRenderer>();
    var mesh = rune.GetComponent<MeshFilter>().sharedMesh;
    if (fault == "thick") {
      mesh.vertices = mesh.vertices.Append(new Vector3(0f, 0f, 0.2f)).ToArray();
    } else if (fault == "unreadable") {
      mesh.isReadable = false;
    } else if (fault == "two materials") {
      rune.sharedMaterials = new[] { rune.sharedMaterial, rune.sharedMaterial };
    } else {
      rune.name = "vegvisir_stone";
    }
    Host.Load(prefabs);
    Assert.Equal(960, Runes<MeshFilter>().sharedMesh.vertices.Length);
  }

  [Fact]
  public void EachWorldHasOneWarpService() {
    Start();
    AccessTools.Method(typeof(ZNetScene), "Awake").Invoke(ZNetScene.instance, null);
    Assert.Single(ZNetScene.instance.GetComponentsInChildren<WarpService>());
  }

  [Fact]
  public void NamingStoresTheNormalizedNameOutsideWardsOnly() {
    var pad = Named(Vector3.zero)[0];
    Host.Name(pad, " <b>Brama</b>\t");
    Assert.Equal("bBrama/b", pad.View.GetZDO().GetString(Plugin.TagKey));
    Assert.Contains("Para: bBrama/b", pad.GetHoverText());
    Assert.True(pad.Interact(Host.Player, false, false));
    Host.Ward(Vector3.zero, 5f);
    TextInput.instance.OnEnter("inna");
    Assert.False(Host.Name(pad, "inna"));
    Assert.Equal("bBrama/b", pad.GetText());
    Assert.Equal("Płyta musi leżeć poziomo", Status(Host.Place("T", new Vector3(0f, 0f, 50f), 10f)));
  }

  [Fact]
  public void NormalizeDropsTagsAndControlsAndCutsAt32() {
    Assert.Equal("", WarpPad.Normalize(null));
    Assert.Equal("ab c", WarpPad.Normalize(" <a\u0007b c>\n"));
    Assert.Equal(new string('x', 32), WarpPad.Normalize(new string('x', 40)));
  }

  [Fact]
  public void TheServerAnswersEachPairState() {
    Assert.Equal("Brak drugiej płyty", State(Vector3.zero));
    Assert.Equal("Ta nazwa występuje na więcej niż dwóch płytach", State(Vector3.zero, new Vector3(5f, 0f, 0f), new Vector3(-5f, 0f, 0f)));
    Assert.Equal("Druga płyta jest dalej niż 30 m", State(Vector3.zero, new Vector3(40f, 0f, 0f)));
    Start();
    Host.Wait(0.1f);
    var pad = Host.Place("A", Vector3.zero);
    Host.Name(pad, "brama");
    Host.Wait(0.1f);
    Assert.Equal("Serwer aktualizuje listę płyt", Status(pad));
    Host.Name(pad, " ");
    Host.Wait(1.1f);
    Assert.Equal("Ustaw nazwę pary", Status(pad));
  }

  [Fact]
  public void AWarpLandsOnThePartnerAndWaitsForTheStepOffAndCooldown() {
    var pads = Named(Vector3.zero, new Vector3(10f, 1f, 0f));
    var body = Host.Player.GetComponent<Rigidbody>();
    body.velocity = new Vector3(0f, -3f, 0f);
    var fall = Traverse.Create(Host.Player);
    fall.Field("m_fallTimer").SetValue(2f);
    Host.Wait(0.1f);
    Assert.Equal("(10.00, 1.06, 0.00)", Host.Player.transform.position.ToString());
    Assert.Equal((Vector3.zero, RigidbodyInterpolation.Interpolate, 0f, 1.06f), (body.velocity, body.interpolation, fall.Field("m_fallTimer").GetValue<float>(), fall.Field("m_maxAirAltitude").GetValue<float>()));
    Assert.Equal(Host.Player.transform.position, Host.Player.GetComponent<ZNetView>().GetZDO().GetPosition());
    Assert.Equal(Host.Player.transform.position, ZNet.instance.GetReferencePosition());
    var glow = new MaterialPropertyBlock();
    foreach (var pad in pads) {
      Assert.Equal("Połączono", Status(pad));
      pad.transform.Find("qw_runes").GetComponent<Renderer>().GetPropertyBlock(glow);
      Assert.Equal(new Color(0.1f, 0.55f, 0.9f), glow.GetColor("_EmissionColor"));
    }
    Host.Player.transform.position = Vector3.zero;
    Host.Wait(0.5f);
    Assert.Equal("(0.00, 0.00, 0.00)", Host.Player.transform.position.ToString());
    Host.Wait(0.3f);
    Assert.Equal("(10.00, 1.06, 0.00)", Host.Player.transform.position.ToString());
    Host.Wait(1f);
    Assert.Equal("(10.00, 1.06, 0.00)", Host.Player.transform.position.ToString());
  }

  [Fact]
  public void AWarpIsRefusedIntoAWardOrOntoABlockedPlate() {
    var pad = Named(Vector3.zero, new Vector3(10f, 0f, 0f))[0];
    Host.Ward(new Vector3(10f, 0f, 0f), 2f);
    Host.Wait(0.1f);
    Assert.Equal("Brak dostępu do chronionej płyty", Status(pad));
    pad = Named(Vector3.zero, new Vector3(10f, 0f, 0f))[0];
    var crate = new GameObject("crate").AddComponent<BoxCollider>();
    crate.transform.position = new Vector3(10f, 1f, 0f);
    Host.Wait(0.1f);
    Assert.Equal("Miejsce docelowe jest zablokowane", Status(pad));
    Assert.Equal("(0.00, 0.00, 0.00)", Host.Player.transform.position.ToString());
  }

  [Fact]
  public void StandingAndPresenceBands() {
    var pad = Named(Vector3.zero)[0];
    Func<float, float, bool, bool> at = (x, y, standing) => {
      Host.Player.transform.position = new Vector3(x, y, 0f);
      return pad.Contains(Host.Player, standing);
    };
    Assert.Equal(new[] { true, false, true, false }, new[] { at(0.9f, 0f, true), at(1f, 0f, true), at(1f, 0f, false), at(1.2f, 0f, false) });
    Assert.Equal(new[] { false, true, false, false }, new[] { at(0f, 0.2f, true), at(0f, 0.3f, false), at(0f, -0.4f, false), at(0f, -0.2f, true) });
    var floor = new GameObject("floor") { layer = pad.gameObject.layer }.AddComponent<BoxCollider>();
    floor.transform.position = new Vector3(0f, -0.4f, 0f);
    Assert.False(at(0f, 0.1f, true));
  }

  [Fact]
  public void TheServerAnswersOneQueryASenderIn04sAndOnlyWithin4m() {
    Start();
    var pad = Host.Place("A", new Vector3(0f, 0f, 3.9f));
    Host.Wait(0.1f);
    var answered = new List<int>();
    ZRoutedRpc.instance.Register<ZDOID, ZDOID, int, int>("QW_PairReply_v1", (sender, source, target, state, token) => answered.Add(token));
    Action<int> ask = token => ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), "QW_QueryPair_v1", pad.Id, token);
    ask(1);
    Host.Wait(0.3f);
    ask(2);
    Host.Wait(0.2f);
    ask(3);
    Host.Player.transform.position = new Vector3(0f, 0f, -0.2f);
    Host.Wait(0.5f);
    ask(4);
    Assert.Equal(new[] { 1, 3 }, answered);
  }
}
