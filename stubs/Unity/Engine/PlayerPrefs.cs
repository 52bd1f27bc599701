// Stand-in for UnityEngine's PlayerPrefs (engine): key/value settings kept in <game>/PlayerPrefs.txt.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> data;
        /// <summary>
        /// Settings live in a tab-separated text file in the game folder instead of Unity's
        /// per-platform store, such as the registry on Windows.
        /// </summary>
        private static string FilePath => Path.Combine(Frame.GameFolder, "PlayerPrefs.txt");

        private static Dictionary<string, object> Data
        {
            get
            {
                if (data != null) return data;
                data = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        var p = line.Split('\t', 3);
                        if (p.Length < 3) continue;
                        data[p[1]] = p[0] == "i" ? int.Parse(p[2], CultureInfo.InvariantCulture)
                                   : p[0] == "f" ? float.Parse(p[2], CultureInfo.InvariantCulture)
                                   : (object)p[2].Replace("\\n", "\n").Replace("\\t", "\t");
                    }
                return data;
            }
        }

        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static void DeleteKey(string key) => Data.Remove(key);
        public static int GetInt(string key, int defaultValue = 0) => Data.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Data[key] = value;
        public static void SetFloat(string key, float value) => Data[key] = value;
        public static void SetString(string key, string value) => Data[key] = value ?? "";

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in Data)
                lines.Add(kv.Value is int i ? $"i\t{kv.Key}\t{i.ToString(CultureInfo.InvariantCulture)}"
                        : kv.Value is float f ? $"f\t{kv.Key}\t{f.ToString("R", CultureInfo.InvariantCulture)}"
                        : $"s\t{kv.Key}\t{((string)kv.Value).Replace("\t", "\\t").Replace("\n", "\\n")}");
            Directory.CreateDirectory(Frame.GameFolder);
            File.WriteAllLines(FilePath, lines);
        }
    }
}
