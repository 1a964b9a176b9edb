// Stand-in for the Jotunn piece library: piece configs, custom pieces, the piece tables and the
// game's prefabs, which the host hands in before it raises OnVanillaPrefabsAvailable.
using Jotunn.Configs;
using Jotunn.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn {
  public static class Main {
    public const string ModGuid = "com.jotunn.jotunn";
  }
}

namespace Jotunn.Utils {
  public enum CompatibilityLevel { EveryoneMustHaveMod }

  public enum VersionStrictness { Patch }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class NetworkCompatibilityAttribute : Attribute {
    public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
  }
}

namespace Jotunn.Configs {
  public class PieceConfig {
    public string Name, Description, PieceTable, Category, CraftingStation;
    public RequirementConfig[] Requirements = new RequirementConfig[0];
  }

  public class RequirementConfig {
    public string Item;
    public int Amount, AmountPerLevel;
    public bool Recover;

    public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) {
      Item = item;
      Amount = amount;
      AmountPerLevel = amountPerLevel;
      Recover = recover;
    }
  }
}

namespace Jotunn.Entities {
  public class CustomPiece {
    // The copy lies under an inactive root, so it never wakes; only its instances do.
    public CustomPiece(string name, string baseName, PieceConfig pieceConfig) {
      Config = pieceConfig;
      GameObject vanilla = Managers.PrefabManager.Instance.GetPrefab(baseName);
      if (vanilla) {
        PiecePrefab = UnityEngine.Object.Instantiate(vanilla, Managers.PrefabManager.Instance.Root());
        PiecePrefab.name = name;
      }
    }

    public GameObject PiecePrefab { get; }

    public PieceConfig Config { get; }
  }
}

namespace Jotunn.Managers {
  public class PieceManager {
    readonly List<CustomPiece> pieces = new List<CustomPiece>();

    public static PieceManager Instance { get; } = new PieceManager();

    public bool AddPiece(CustomPiece customPiece) {
      GameObject prefab = customPiece.PiecePrefab;
      if (!prefab || PrefabManager.Instance.GetPrefab(prefab.name)) {
        return false;
      }
      pieces.Add(customPiece);
      PrefabManager.Instance.prefabs[prefab.name] = prefab;
      return true;
    }

    public CustomPiece[] GetPieces(string pieceTable) {
      return pieces.Where(piece => piece.PiecePrefab && piece.Config.PieceTable == pieceTable).ToArray();
    }
  }

  public class PrefabManager {
    internal readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    GameObject root;

    public static PrefabManager Instance { get; } = new PrefabManager();

    public static event Action OnVanillaPrefabsAvailable;

    public GameObject GetPrefab(string name) { return prefabs.TryGetValue(name, out var prefab) ? prefab : null; }

    // The host hands in the game's prefabs once they are loaded, and the event tells the mods.
    public void LoadVanilla(params GameObject[] vanilla) {
      foreach (var prefab in vanilla) {
        prefabs[prefab.name] = prefab;
      }
      OnVanillaPrefabsAvailable?.Invoke();
    }

    internal Transform Root() {
      if (!root) {
        root = new GameObject("prefabs");
        root.SetActive(false);
      }
      return root.transform;
    }
  }
}
