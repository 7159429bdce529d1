// Stand-in for the game's GameDatabase and UrlDir: every *.cfg under GameData, read once at load, its top-level nodes found by type.
using System;
using System.Collections.Generic;
using System.IO;

public class GameDatabase
{
    static GameDatabase instance;

    public static GameDatabase Instance
    {
        get
        {
            if (instance == null)
                instance = new GameDatabase();
            return instance;
        }
    }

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
            ConfigNode fileNode = ConfigNode.Load(file);
            string fileUrl = rel.Substring(0, rel.Length - ".cfg".Length);
            foreach (ConfigNode node in fileNode.nodes)
                root.AllConfigs.Add(new UrlDir.UrlConfig(fileUrl, node));
        }
    }

    public UrlDir.UrlConfig[] GetConfigs(string typeName)
    {
        return root.AllConfigs.FindAll(c => c.type == typeName).ToArray();
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return root.AllConfigs.FindAll(c => c.type == typeName).ConvertAll(c => c.config).ToArray();
    }
}

public class UrlDir
{
    public class UrlConfig
    {
        /// <summary>The node's `name` value, or its type when it has none.</summary>
        public string name;
        /// <summary>The node's own name, e.g. RPT_ENGINE.</summary>
        public string type;
        /// <summary>File path under GameData without extension, then the node's name.</summary>
        public string url;
        public ConfigNode config;

        public UrlConfig(string fileUrl, ConfigNode config)
        {
            this.config = config;
            type = config.name;
            name = config.GetValue("name") ?? config.name;
            url = fileUrl + "/" + name;
        }
    }

    public string name;
    public string path;
    public List<UrlConfig> AllConfigs = new List<UrlConfig>();

    public UrlDir(string name, string path)
    {
        this.name = name;
        this.path = path;
    }
}
