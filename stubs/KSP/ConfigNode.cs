// Stand-in for the game's ConfigNode: the game's text config format (`name = value` lines, `NAME { ... }` nodes, `//` comments), parsed and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;

        public Value(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "")
    {
        this.name = name;
    }

    /// <summary>
    /// Reads a file; the returned node holds the file's top-level values and nodes.
    /// Null when the file does not exist.
    /// </summary>
    public static ConfigNode Load(string path)
    {
        return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
    }

    static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        // A word on a line of its own names the node whose `{` follows.
        string pendingName = null;
        foreach (string rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string line = StripComment(rawLine);
            int pos = 0;
            while (pos < line.Length)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' }, pos);
                string segment = (brace < 0 ? line.Substring(pos) : line.Substring(pos, brace - pos)).Trim();
                if (segment.Length > 0)
                {
                    int eq = segment.IndexOf('=');
                    if (eq >= 0)
                    {
                        pendingName = null;
                        stack.Peek().values.Add(new Value(segment.Substring(0, eq).Trim(), segment.Substring(eq + 1).Trim()));
                    }
                    else
                        pendingName = segment;
                }
                if (brace < 0)
                    break;
                if (line[brace] == '{')
                {
                    var child = new ConfigNode(pendingName ?? "");
                    stack.Peek().nodes.Add(child);
                    stack.Push(child);
                }
                else if (stack.Count > 1)
                    stack.Pop();
                pendingName = null;
                pos = brace + 1;
            }
        }
        return root;
    }

    // `//` starts a comment at the start of a line or after whitespace, so `http://...` values survive.
    static string StripComment(string line)
    {
        int from = 0;
        while (true)
        {
            int i = line.IndexOf("//", from, StringComparison.Ordinal);
            if (i < 0)
                return line;
            if (i == 0 || char.IsWhiteSpace(line[i - 1]))
                return line.Substring(0, i);
            from = i + 2;
        }
    }

    /// <summary>
    /// Writes this node's values and nodes (not the node itself) to a file, after a `// header` line.
    /// </summary>
    public bool Save(string path, string header)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(header))
            sb.Append("// ").Append(header).Append('\n');
        WriteContents(sb, 0);
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    void WriteContents(StringBuilder sb, int indent)
    {
        string tabs = new string('\t', indent);
        foreach (Value v in values)
            sb.Append(tabs).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
            n.WriteNode(sb, indent);
    }

    void WriteNode(StringBuilder sb, int indent)
    {
        string tabs = new string('\t', indent);
        sb.Append(tabs).Append(name).Append('\n');
        sb.Append(tabs).Append("{\n");
        WriteContents(sb, indent + 1);
        sb.Append(tabs).Append("}\n");
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        WriteNode(sb, 0);
        return sb.ToString();
    }

    public bool HasValue(string name)
    {
        return values.Exists(v => v.name == name);
    }

    public string GetValue(string name)
    {
        Value v = values.Find(x => x.name == name);
        return v != null ? v.value : null;
    }

    public string[] GetValues(string name)
    {
        return values.FindAll(v => v.name == name).ConvertAll(v => v.value).ToArray();
    }

    public void AddValue(string name, string value)
    {
        values.Add(new Value(name, value ?? ""));
    }

    public void AddValue(string name, object value)
    {
        values.Add(new Value(name, Format(value)));
    }

    /// <summary>
    /// Sets the first value of that name; adds it when missing only if createIfNotFound.
    /// </summary>
    public bool SetValue(string name, string newValue, bool createIfNotFound = false)
    {
        Value v = values.Find(x => x.name == name);
        if (v != null)
        {
            v.value = newValue ?? "";
            return true;
        }
        if (!createIfNotFound)
            return false;
        AddValue(name, newValue);
        return true;
    }

    static string Format(object value)
    {
        if (value == null)
            return "";
        if (value is IFormattable f)
            return f.ToString(null, CultureInfo.InvariantCulture);
        return value.ToString();
    }

    public bool HasNode(string name)
    {
        return nodes.Exists(n => n.name == name);
    }

    public ConfigNode GetNode(string name)
    {
        return nodes.Find(n => n.name == name);
    }

    public ConfigNode[] GetNodes(string name)
    {
        return nodes.FindAll(n => n.name == name).ToArray();
    }

    public ConfigNode AddNode(string name)
    {
        var n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }
}
