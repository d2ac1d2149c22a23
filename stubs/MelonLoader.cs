// Stand-in for MelonLoader, the mod loader that runs inside the game: the mod base class, the
// loader's registration attribute, its logger (one console line per message) and its preferences,
// which are kept in memory and saved to UserData/MelonPreferences.cfg beside the host program.
using System.Globalization;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute(Type type, string name, string version, string author, string? downloadLink = null) : Attribute
    {
        public Type SystemType { get; } = type;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public string Author { get; } = author;
        public string? DownloadLink { get; } = downloadLink;
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Prints the bare text, whereas MelonLoader's logger prefixes each line with a timestamp
        /// and the mod's name and also writes it to its log file.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
    }

    public static class MelonPreferences
    {
        public static string FilePath => Path.Combine(AppContext.BaseDirectory, "UserData", "MelonPreferences.cfg");

        /// <summary>A new category reads its entries' saved values back from the file.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);

        internal static Dictionary<string, string> Saved() => File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(line => line.Split(" = ", 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1])
            : new();
    }

    public sealed class MelonPreferences_Category(string identifier)
    {
        readonly List<MelonPreferences_Entry> entries = new();
        public string Identifier { get; } = identifier;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            if (MelonPreferences.Saved().TryGetValue(Identifier + "." + identifier, out var text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true)
        {
            var saved = MelonPreferences.Saved();
            foreach (var entry in entries) saved[Identifier + "." + entry.Identifier] = entry.Text;
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath)!);
            // Writes flat "Category.entry = value" lines, while MelonLoader keeps
            // MelonPreferences.cfg as TOML with one table per category.
            File.WriteAllLines(MelonPreferences.FilePath, saved.Select(pair => pair.Key + " = " + pair.Value));
            if (printmsg) MelonLogger.Msg("Saved preferences: " + Identifier);
        }
    }

    public abstract class MelonPreferences_Entry(string identifier)
    {
        public string Identifier { get; } = identifier;
        internal abstract string Text { get; }
    }

    public sealed class MelonPreferences_Entry<T>(string identifier, T value) : MelonPreferences_Entry(identifier)
    {
        public T Value { get; set; } = value;
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
    }
}
