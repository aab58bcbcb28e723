using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using JalleRix.EpicLootSalvageRecycler;
using UnityEngine;

/// <summary>Plays the loader's part: builds the world, loads the plug-ins, then runs one command a line.</summary>
public static class Program
{
    public static void Main()
    {
        World.Build();
        Host.Start();
        Console.WriteLine("Commands: give, inv, set, tab, list, select, sacrifice, hover, enchant, augment, identify, rune, temper, disenchant, recycle.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string output = Commands.Run(line);
            if (output.Length > 0) Console.WriteLine(output);
        }
        Host.Stop();
    }
}

public static class Host
{
    static readonly List<GameObject> loaded = new List<GameObject>();
    public static Plugin Plugin { get; private set; }

    /// <summary>
    /// Registers each plug-in by GUID and adds it to a game object, so that its Awake runs; the
    /// recyclers come first, as the loader loads every plug-in assembly before this one starts.
    /// </summary>
    public static void Start()
    {
        Load<MidgardPlus.MidgardPlusPlugin>();
        Load<SeneaLUI.SeneaLUIPlugin>();
        Plugin = Load<Plugin>();
    }

    static T Load<T>() where T : BaseUnityPlugin, new()
    {
        var meta = typeof(T).GetCustomAttribute<BepInPlugin>();
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo();
        var holder = new GameObject(meta.Name);
        loaded.Add(holder);
        return holder.AddComponent<T>();
    }

    /// <summary>Destroys the plug-ins, which runs their OnDestroy.</summary>
    public static void Stop()
    {
        foreach (GameObject holder in loaded) UnityEngine.Object.Destroy(holder);
        loaded.Clear();
        Chainloader.PluginInfos.Clear();
    }
}
