// Stand-in for the game's FloatCurve: keys (time, value, optional tangents) evaluated by cubic Hermite segments, clamped outside the keys.
using System;
using System.Collections.Generic;
using System.Globalization;

public class FloatCurve
{
    class Key
    {
        public float time, value, inTangent, outTangent;
        public bool autoTangent;
    }

    readonly List<Key> keys = new List<Key>();

    /// <summary>A key with smooth tangents taken from its neighbours (a straight line for two keys).</summary>
    public void Add(float time, float value)
    {
        Insert(new Key { time = time, value = value, autoTangent = true });
    }

    public void Add(float time, float value, float inTangent, float outTangent)
    {
        Insert(new Key { time = time, value = value, inTangent = inTangent, outTangent = outTangent });
    }

    void Insert(Key k)
    {
        int i = keys.FindIndex(x => x.time > k.time);
        keys.Insert(i < 0 ? keys.Count : i, k);
        SmoothAutoTangents();
    }

    void SmoothAutoTangents()
    {
        int n = keys.Count;
        for (int i = 0; i < n; i++)
        {
            Key k = keys[i];
            if (!k.autoTangent)
                continue;
            float slope;
            if (n < 2)
                slope = 0f;
            else if (i == 0)
                slope = Slope(keys[0], keys[1]);
            else if (i == n - 1)
                slope = Slope(keys[n - 2], keys[n - 1]);
            else
                slope = Slope(keys[i - 1], keys[i + 1]);
            k.inTangent = k.outTangent = slope;
        }
    }

    static float Slope(Key a, Key b)
    {
        float dt = b.time - a.time;
        return dt > 0f ? (b.value - a.value) / dt : 0f;
    }

    public float Evaluate(float time)
    {
        if (keys.Count == 0)
            return 0f;
        if (time <= keys[0].time)
            return keys[0].value;
        if (time >= keys[keys.Count - 1].time)
            return keys[keys.Count - 1].value;
        int i = 1;
        while (keys[i].time < time)
            i++;
        Key a = keys[i - 1], b = keys[i];
        float dt = b.time - a.time;
        if (dt <= 0f)
            return b.value;
        float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
        return (2f * s3 - 3f * s2 + 1f) * a.value
            + (s3 - 2f * s2 + s) * dt * a.outTangent
            + (-2f * s3 + 3f * s2) * b.value
            + (s3 - s2) * dt * b.inTangent;
    }

    /// <summary>Reads `key = time value [inTangent outTangent]` values, replacing the keys.</summary>
    public void Load(ConfigNode node)
    {
        keys.Clear();
        foreach (string line in node.GetValues("key"))
        {
            string[] parts = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                continue;
            float t = float.Parse(parts[0], CultureInfo.InvariantCulture);
            float v = float.Parse(parts[1], CultureInfo.InvariantCulture);
            if (parts.Length >= 4)
                Add(t, v, float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture));
            else
                Add(t, v);
        }
    }
}
