// Stand-in for the game's GameDatabase and UrlDir: every *.cfg under GameData, read once at load, its top-level nodes found by type.
using System;
using System.Collections.Generic;
using System.IO;

public class GameDatabase
{
    static GameDatabase instance;

    public static GameDatabase Instance => instance ??= new GameDatabase();

    public UrlDir root = new UrlDir("GameData", "");

    /// <summary>
    /// Reads every *.cfg under the GameData folder (PluginData folders excepted, as the game
    /// leaves them to their mods), in path order.
    /// </summary>
    public void Load(string gameDataDir)
    {
        root = new UrlDir("GameData", Path.GetFullPath(gameDataDir));
        var files = new List<string>(Directory.GetFiles(root.path, "*.cfg", SearchOption.AllDirectories));
        files.Sort(StringComparer.Ordinal);
        foreach (string file in files)
        {
            string rel = Path.GetRelativePath(root.path, file).Replace('\\', '/');
            if (Array.IndexOf(rel.Split('/'), "PluginData") >= 0)
                continue;
            root.configs.AddRange(ConfigNode.Load(file).nodes);
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return root.configs.FindAll(c => c.name == typeName).ToArray();
    }
}

public class UrlDir
{
    public string name;
    public string path;
    /// <summary>The top-level nodes of every file read, in path order.</summary>
    internal readonly List<ConfigNode> configs = new List<ConfigNode>();

    public UrlDir(string name, string path)
    {
        this.name = name;
        this.path = path;
    }
}
