// A plain stand-in for the game's craft and config handling: ConfigNode reads and writes the game's
// text format, ShipConstruction checks and prices a craft file's parts, FloatCurve is a Hermite curve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    /// <summary>The file's values and nodes under a node named root, or null when there is no file.</summary>
    public static ConfigNode Load(string fileFullName)
    {
        if (!File.Exists(fileFullName)) return null;
        var stack = new Stack<ConfigNode>();
        stack.Push(new ConfigNode("root"));
        string pending = null;
        foreach (string raw in File.ReadAllLines(fileFullName))
        {
            string line = raw;
            int cut = line.IndexOf("//", StringComparison.Ordinal);
            if (cut >= 0) line = line.Substring(0, cut);
            // Braces are pieces of their own, so "PART {" and "}" on one line with a value both read.
            foreach (string piece in line.Replace("{", "\n{\n").Replace("}", "\n}\n").Split('\n'))
            {
                string p = piece.Trim();
                if (p.Length == 0) continue;
                if (p == "{") { stack.Push(stack.Peek().AddNode(pending ?? "")); pending = null; }
                else if (p == "}") { pending = null; if (stack.Count > 1) stack.Pop(); }
                else
                {
                    int eq = p.IndexOf('=');
                    if (eq < 0) { pending = p; continue; }
                    stack.Peek().AddValue(p.Substring(0, eq).Trim(), p.Substring(eq + 1).Trim());
                    pending = null;
                }
            }
        }
        while (stack.Count > 1) stack.Pop();
        return stack.Peek();
    }

    public ConfigNode AddNode(string name)
    {
        var n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }

    public void AddValue(string name, string value) { values.Add(new KeyValuePair<string, string>(name, value)); }

    public string GetValue(string name)
    {
        foreach (KeyValuePair<string, string> v in values) if (v.Key == name) return v.Value;
        return null;
    }

    public ConfigNode GetNode(string name) { return nodes.Find(n => n.name == name); }
    public ConfigNode[] GetNodes(string name) { return nodes.FindAll(n => n.name == name).ToArray(); }

    /// <summary>Writes this node's values and nodes (not the node itself), as the game does.</summary>
    public bool Save(string fileFullName)
    {
        var text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(fileFullName, text.ToString());
        return true;
    }

    void Write(StringBuilder text, string indent)
    {
        foreach (KeyValuePair<string, string> v in values) text.Append(indent).Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            text.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}

public static class ShipConstruction
{
    /// <summary>False where a PART's part is not loaded, its names listed in missingParts.</summary>
    public static bool AllPartsFound(ConfigNode root, ref string missingParts)
    {
        var missing = new List<string>();
        foreach (ConfigNode part in root.GetNodes("PART"))
        {
            string name = KSPUtil.GetPartName(part.GetValue("part") ?? "");
            if (PartLoader.getPartInfoByName(name) == null && !missing.Contains(name)) missing.Add(name);
        }
        missingParts = string.Join(", ", missing.ToArray());
        return missing.Count == 0;
    }

    /// <summary>The part's cost. The stand-in's parts carry no resources, so all of it is dry cost.</summary>
    public static float GetPartCostsAndMass(ConfigNode partNode, AvailablePart aP, out float dryCost, out float fuelCost,
        out float dryMass, out float fuelMass)
    {
        dryCost = aP != null ? aP.cost : 0f;
        fuelCost = dryMass = fuelMass = 0f;
        return dryCost + fuelCost;
    }

    public static List<ProtoVessel> FindVesselsLandedAt(FlightState flightState, string landedAt)
    {
        var found = new List<ProtoVessel>();
        if (flightState != null)
            foreach (ProtoVessel v in flightState.protoVessels)
                if (v.landedAt == landedAt) found.Add(v);
        return found;
    }
}

/// <summary>Keys with in and out tangents, evaluated as Unity's AnimationCurve does.</summary>
public class FloatCurve
{
    struct Key { public float time, value, inTangent, outTangent; }
    List<Key> keys = new List<Key>();

    public void Add(float time, float value, float inTangent, float outTangent)
    {
        var k = new Key { time = time, value = value, inTangent = inTangent, outTangent = outTangent };
        keys.RemoveAll(o => o.time == k.time);
        int at = keys.FindIndex(o => o.time > k.time);
        keys.Insert(at < 0 ? keys.Count : at, k);
    }

    internal FloatCurve Copy() { return new FloatCurve { keys = new List<Key>(keys) }; }

    public float Evaluate(float time)
    {
        if (keys.Count == 0) return 0f;
        if (time <= keys[0].time) return keys[0].value;
        if (time >= keys[keys.Count - 1].time) return keys[keys.Count - 1].value;
        int i = keys.FindIndex(k => k.time > time) - 1;
        Key a = keys[i], b = keys[i + 1];
        float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
        float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
        return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (t3 - t2) * m1 + (-2f * t3 + 3f * t2) * b.value;
    }
}
