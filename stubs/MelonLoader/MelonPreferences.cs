// Stand-in for MelonLoader's preferences: categories of typed entries kept in <game>/UserData/MelonPreferences.cfg (TOML, via Tomlet).
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();
        static TomlDocument doc;

        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        internal static TomlDocument Doc
        {
            get
            {
                if (doc != null) return doc;
                try { doc = File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : null; }
                catch (Exception e) { MelonLogger.Write(null, "ERROR", "Could not read " + FilePath + ": " + e.Message); }
                return doc ??= TomlDocument.CreateEmpty();
            }
        }

        internal static TomlTable Table(string category)
        {
            if (Doc.TryGetValue(category, out var v) && v is TomlTable t) return t;
            var nt = new TomlTable { ForceNoInline = true };
            Doc.PutValue(category, nt);
            return nt;
        }

        internal static void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Doc.SerializedValue);
        }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = categories.Find(x => x.Identifier == identifier);
            if (c == null) categories.Add(c = new MelonPreferences_Category(identifier));
            return c;
        }

        public static void Save()
        {
            foreach (var c in categories) c.Store();
            Write();
        }

        // Stand-in only: puts a value into the stored file before the mod reads it (the host's --name).
        public static void Seed(string category, string identifier, object value)
        {
            Table(category).PutValue(identifier, TomletMain.ValueFrom(value.GetType(), value));
            Write();
        }
    }

    public class MelonPreferences_Category
    {
        readonly List<MelonPreferences_Entry> entries = new List<MelonPreferences_Entry>();
        public string Identifier { get; }

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>
        /// Only four parameters are taken here; the real CreateEntry also accepts options such as
        /// is_hidden, dont_save_default and a value validator.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (entries.Find(x => x.Identifier == identifier) is MelonPreferences_Entry<T> old) return old;
            var e = new MelonPreferences_Entry<T>(identifier, display_name, description, default_value);
            if (MelonPreferences.Table(Identifier).TryGetValue(identifier, out var stored))
                try { e.Value = (T)TomletMain.To(typeof(T), stored); }
                catch (Exception ex) { MelonLogger.Write(null, "WARNING", $"Preference {Identifier}.{identifier}: {ex.Message}; using the default"); }
            entries.Add(e);
            return e;
        }

        internal void Store()
        {
            var t = MelonPreferences.Table(Identifier);
            foreach (var e in entries) t.PutValue(e.Identifier, e.ToToml());
        }

        public void SaveToFile(bool printmsg = true)
        {
            Store();
            MelonPreferences.Write();
            if (printmsg) MelonLogger.Write(null, null, "MelonPreferences Saved to " + MelonPreferences.FilePath);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }
        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Value is a plain auto-property in this stub, whereas the real entry also keeps a
        /// DefaultValue and raises value-change events when Value is set.
        /// </summary>
        public T Value { get; set; }

        internal MelonPreferences_Entry(string identifier, string displayName, string description, T defaultValue)
        {
            Identifier = identifier; DisplayName = displayName ?? identifier; Description = description ?? displayName;
            Value = defaultValue;
        }

        internal override TomlValue ToToml()
        {
            var v = TomletMain.ValueFrom(typeof(T), Value);
            if (!string.IsNullOrEmpty(Description)) v.Comments.PrecedingComment = Description;
            return v;
        }
    }
}
