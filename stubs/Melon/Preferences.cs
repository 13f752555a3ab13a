// Stand-in for MelonLoader (mod loader): MelonPreferences, kept in memory only.
using System.Collections.Generic;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category GetCategory(string identifier) =>
            identifier != null && Categories.TryGetValue(identifier, out var c) ? c : null;

        /// <summary>
        /// Ignores display_name, which in MelonLoader becomes the category's DisplayName.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null) =>
            GetCategory(identifier) ?? (Categories[identifier] = new MelonPreferences_Category());

        // Host call: forget every category.
        public static void ResetForHost() => Categories.Clear();
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        internal MelonPreferences_Category() { }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) =>
            identifier != null && _entries.TryGetValue(identifier, out var e) ? e as MelonPreferences_Entry<T> : null;

        /// <summary>
        /// Ignores display_name and description, which MelonLoader keeps on the entry.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var e = GetEntry<T>(identifier);
            if (e == null) _entries[identifier] = e = new MelonPreferences_Entry<T> { Value = default_value };
            return e;
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
