/*
 * Stand-in for the Exiled's Toolkit mod: toasts that are printed and kept, live settings that apply
 * once now and again after each change of their entries, and a per-mod UI size that is kept and
 * printed.
 */
using BepInEx.Configuration;

namespace ExiledToolkit
{
    public static class Toolkit
    {
        /// <summary>The GUID the toolkit is loaded under.</summary>
        public const string Guid = "com.dev.lorrinex.exiledtoolkit";
    }

    public enum ToastKind { Info, Warning }

    public sealed class ToastRequest(string source, string text)
    {
        public string Source { get; } = source;
        public string Text { get; } = text;
        public ToastKind Kind { get; init; }
    }

    public readonly record struct ToastHandle(bool IsNone);

    public static class Toasts
    {
        private static readonly List<ToastRequest> Seen = new();

        public static IReadOnlyList<ToastRequest> Shown { get { lock (Seen) return Seen.ToList(); } }

        public static ToastHandle Show(ToastRequest request)
        {
            if (string.IsNullOrEmpty(request.Text)) return new ToastHandle(true);
            lock (Seen) Seen.Add(request);
            Console.WriteLine($"toast ({request.Kind}) {request.Source}: {request.Text}");
            return new ToastHandle(false);
        }
    }

    public static class LiveSettings
    {
        public static void Watch(Action apply, params ConfigEntryBase[] entries)
        {
            apply();
            foreach (var file in entries.Select(entry => entry.ConfigFile).Distinct())
                file.SettingChanged += (_, changed) =>
                {
                    if (entries.Contains(changed.ChangedSetting)) apply();
                };
        }
    }

    public static class ModUiSize
    {
        private static readonly Dictionary<string, int> Sizes = new();

        public static int? Of(string mod) { lock (Sizes) return Sizes.TryGetValue(mod, out var size) ? size : null; }

        public static void Set(string mod, int percent)
        {
            lock (Sizes) Sizes[mod] = percent;
            Console.WriteLine($"UI size of {mod}: {percent}%");
        }
    }
}
