// Stand-in for the game's ConfigNode and GameDatabase: reads the game's cfg text (nested
// NAME { key = value } nodes, repeated keys, // comments) from every .cfg under a GameData folder,
// and gives model art as a blank placeholder mesh where the .mu file exists.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Parses cfg text into a tree of named nodes that keep their key-value pairs in order and allow
/// repeated keys. GameDatabase.Load runs every .cfg under a folder through Parse in ordinal path
/// order and keeps the top-level nodes for lookup by name. Parse walks each line with a stack of
/// open nodes: text before '=' becomes a key, a bare word waits to name the next '{', and '}'
/// closes the innermost open node. GetModel caches its inactive object per url and builds a new one
/// if the cached one was destroyed.
/// </summary>
public class ConfigNode
{
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();
    public string name;

    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string key)
    {
        foreach (var kv in values) if (kv.Key == key) return kv.Value;
        return null;
    }
    public string[] GetValues(string key) => values.FindAll(kv => kv.Key == key).ConvertAll(kv => kv.Value).ToArray();
    public ConfigNode[] GetNodes(string nodeName) => nodes.FindAll(n => n.name == nodeName).ToArray();
    public void AddValue(string key, string value) => values.Add(new KeyValuePair<string, string>(key, value));
    public void AddNode(ConfigNode node) => nodes.Add(node);

    // The top-level nodes of a cfg text.
    public static ConfigNode[] Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            int c = raw.IndexOf("//", StringComparison.Ordinal);
            string line = c >= 0 ? raw.Substring(0, c) : raw;
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char ch = i < line.Length ? line[i] : '\n';
                if (ch != '{' && ch != '}' && ch != '\n') continue;
                string part = line.Substring(start, i - start).Trim();
                start = i + 1;
                int eq = part.IndexOf('=');
                if (eq >= 0) { open.Peek().AddValue(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()); pending = null; }
                else if (part.Length > 0) pending = part;
                if (ch == '{')
                {
                    ConfigNode n = new ConfigNode(pending ?? "");
                    open.Peek().AddNode(n);
                    open.Push(n);
                    pending = null;
                }
                else if (ch == '}')
                {
                    if (open.Count == 1) throw new FormatException("unbalanced '}'");
                    open.Pop();
                    pending = null;
                }
            }
        }
        if (open.Count != 1) throw new FormatException("missing '}'");
        return root.nodes.ToArray();
    }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    readonly List<ConfigNode> configs = new List<ConfigNode>();
    readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
    string root = "";

    // Loads every .cfg under the GameData folder, in path order, in place of what was loaded.
    public void Load(string gameData)
    {
        root = Path.GetFullPath(gameData);
        configs.Clear();
        models.Clear();
        string[] files = Directory.GetFiles(root, "*.cfg", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string f in files)
            configs.AddRange(ConfigNode.Parse(File.ReadAllText(f)));
    }

    public ConfigNode[] GetConfigNodes(string name) => configs.FindAll(n => n.name == name).ToArray();

    // url: the model's path under GameData without ".mu"
    public GameObject GetModel(string url)
    {
        if (models.TryGetValue(url, out GameObject go) && go != null) return go;
        if (!File.Exists(Path.Combine(root, url + ".mu"))) return null;
        go = new GameObject(url);
        go.AddComponent<MeshFilter>().sharedMesh = Cube(url);
        // Model prefabs sit inactive in the database.
        go.SetActive(false);
        models[url] = go;
        return go;
    }

    // A unit cube with a normal per face: the placeholder for missing art.
    static Mesh Cube(string name)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var t = new List<int>();
        Vector3[] axes = { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
        for (int a = 0; a < 3; a++)
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 nn = axes[a] * s, u = axes[(a + 1) % 3], w = axes[(a + 2) % 3];
                int b = v.Count;
                foreach (var (du, dw) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    v.Add((nn + u * du + w * dw) * 0.5f);
                    n.Add(nn);
                }
                t.AddRange(s > 0 ? new[] { b, b + 2, b + 1, b, b + 3, b + 2 } : new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
        Mesh m = new Mesh { name = name, vertices = v.ToArray(), normals = n.ToArray(), triangles = t.ToArray() };
        m.RecalculateBounds();
        return m;
    }
}
