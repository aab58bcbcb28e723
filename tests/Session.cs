using BepInEx.Bootstrap;

/// <summary>The world and the plug-in loaded as the example loads them; disposing destroys the plug-in.</summary>
public sealed class Session : IDisposable
{
    public Session(params string[] registeredGuids)
    {
        World.Build();
        foreach (string guid in registeredGuids) Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo();
        Host.Start();
    }

    public string Run(params string[] lines) => string.Join("\n", lines.Select(Commands.Run));

    public static int Count(string prefab) => Player.m_localPlayer.GetInventory().CountItems(prefab);

    public static Dictionary<string, int> Stock() => ObjectDB.instance.m_items.ToDictionary(p => p.name, p => Count(p.name));

    /// <summary>What the inventory gained (+) or lost (-) since the stock was taken, by prefab in ordinal order.</summary>
    public static string Changes(Dictionary<string, int> before) =>
        string.Join(" ", Stock().Where(p => p.Value != before[p.Key]).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + (p.Value > before[p.Key] ? "+" : "") + (p.Value - before[p.Key])));

    public void Dispose() => Host.Stop();
}
