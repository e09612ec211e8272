/*
 * Stand-in for Easy Save 3 (a paid asset): keeps each save file as a plain-text file of
 * "key=value" lines, so a restarted program loads what the last run saved and a save can be read
 * and written by hand. A missing file or key gives the caller's default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public static class ES3
{
    static Dictionary<string, string> Read(string filePath) =>
        !File.Exists(filePath) ? new Dictionary<string, string>()
        : File.ReadAllLines(filePath).Where(l => l.Contains('='))
            .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));

    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        File.WriteAllLines(filePath, keys.Select(kv => kv.Key + "=" + kv.Value));
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
}
