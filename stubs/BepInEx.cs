// Stand-in for the BepInEx plug-in loader: the plug-in attributes and a logger that prints to the console.
using System;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

    public string Name { get; }
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInDependency : Attribute {
    public BepInDependency(string DependencyGUID, string MinimumVersion) { }
  }

  public sealed class ManualLogSource {
    readonly string sourceName;

    public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

    public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
      Logger = new ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name);
    }

    protected ManualLogSource Logger { get; }
  }
}
