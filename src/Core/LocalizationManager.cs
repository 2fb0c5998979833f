/*
 * Supplies translated UI strings through a shared instance created on first access, whose indexer
 * returns the key itself when no translation exists. On construction it lists the languages found
 * in embedded Languages JSON resources and then in a Languages folder beside the executable. It
 * picks the OS UI language, or English if that is not listed, and loads its strings. Strings
 * always load English first and then the chosen language on top, so a key missing from a
 * translation shows its English text. Switching language reloads the table and raises
 * PropertyChanged with a null name, which tells bindings that every property, including the
 * indexer, changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace AppInstaller.Core
{
    public class LanguageInfo
    {
        public string Code { get; set; } = "en";
        public string Name { get; set; } = "English";

        /// <summary>
        /// Returning Name lets a list of LanguageInfo show the display name.
        /// </summary>
        public override string ToString() => Name;
    }

    public class LocalizationManager : INotifyPropertyChanged
    {
        private static LocalizationManager? _instance;
        /// <summary>
        /// The constructor is public, so separately built instances do not share this one's state.
        /// </summary>
        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Keys compare case-insensitively, so "Next" and "next" are the same entry, and a later
        /// merge overwrites an earlier value.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<LanguageInfo> _availableLanguages = new();
        public IReadOnlyList<LanguageInfo> AvailableLanguages => _availableLanguages;

        private LanguageInfo _currentLanguage;
        public LanguageInfo CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                // Only an actual change of code reloads; null and a re-selection of the same
                // language do nothing.
                if (_currentLanguage?.Code != value?.Code && value != null)
                {
                    SetLanguage(value.Code);
                }
            }
        }

        /// <summary>
        /// A missing key comes back unchanged, e.g. this["Unknown"] yields "Unknown", so an
        /// untranslated string shows as its key rather than null.
        /// </summary>
        public string this[string key] => _strings.TryGetValue(key, out var val) ? val : key;

        public LocalizationManager()
        {
            LoadAvailableLanguages();

            // Auto-detect OS language
            string osLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            var match = _availableLanguages.Find(l => l.Code.Equals(osLang, StringComparison.OrdinalIgnoreCase));

            // If neither the OS language nor "en" is listed, a default LanguageInfo with code "en"
            // is used even though it is not in AvailableLanguages.
            if (match == null)
                match = _availableLanguages.Find(l => l.Code.Equals("en", StringComparison.OrdinalIgnoreCase)) ?? new LanguageInfo();

            _currentLanguage = match;
            // Loads the strings without raising PropertyChanged, since nothing can be subscribed
            // during construction.
            LoadLanguageStrings(_currentLanguage.Code);
        }

        private void LoadAvailableLanguages()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resources = assembly.GetManifestResourceNames();

            foreach (var res in resources)
            {
                // Each file needs string LanguageCode and LanguageName properties; otherwise
                // GetProperty or GetString throws and the file is skipped.
                if (res.StartsWith("AppInstaller.Resources.Languages.") && res.EndsWith(".json"))
                {
                    try
                    {
                        using var stream = assembly.GetManifestResourceStream(res);
                        if (stream != null)
                        {
                            using var doc = JsonDocument.Parse(stream);
                            var root = doc.RootElement;
                            string code = root.GetProperty("LanguageCode").GetString() ?? "";
                            string name = root.GetProperty("LanguageName").GetString() ?? code;
                            if (!string.IsNullOrEmpty(code))
                            {
                                _availableLanguages.Add(new LanguageInfo { Code = code, Name = name });
                            }
                        }
                    }
                    catch { }
                }
            }

            var extDir = Path.Combine(AppContext.BaseDirectory, "Languages");
            if (Directory.Exists(extDir))
            {
                foreach (var file in Directory.GetFiles(extDir, "*.json"))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(file));
                        var root = doc.RootElement;
                        string code = root.GetProperty("LanguageCode").GetString() ?? "";
                        string name = root.GetProperty("LanguageName").GetString() ?? code;
                        // Embedded entries are listed first, so an external file whose code is
                        // already present is ignored.
                        if (!string.IsNullOrEmpty(code) && !_availableLanguages.Exists(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)))
                        {
                            _availableLanguages.Add(new LanguageInfo { Code = code, Name = name });
                        }
                    }
                    catch { }
                }
            }

            // With nothing found, English is listed so the list is never empty.
            if (_availableLanguages.Count == 0)
            {
                _availableLanguages.Add(new LanguageInfo { Code = "en", Name = "English" });
            }
        }

        public void SetLanguage(string languageCode)
        {
            var match = _availableLanguages.Find(l => l.Code.Equals(languageCode, StringComparison.OrdinalIgnoreCase));
            // An unknown code leaves the current language and strings unchanged and raises no
            // event.
            if (match != null)
            {
                _currentLanguage = match;
                LoadLanguageStrings(match.Code);
                // A null property name signals that all properties, including the indexer,
                // changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            }
        }

        private void LoadLanguageStrings(string languageCode)
        {
            // Clearing first drops keys left over from the previous language that the new one does
            // not define.
            _strings.Clear();

            // Always load English first as fallback base
            LoadStringsFromResource("en");

            // Override with current language if not English
            if (!languageCode.Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                LoadStringsFromResource(languageCode);
            }
        }

        private void LoadStringsFromResource(string languageCode)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "AppInstaller.Resources.Languages." + languageCode + ".json";
            // An embedded resource wins; the external Languages file is read only when no resource
            // exists for this code.
            using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    MergeJsonStream(stream);
                    return;
                }
            }

            var extFile = Path.Combine(AppContext.BaseDirectory, "Languages", languageCode + ".json");
            if (File.Exists(extFile))
            {
                using var fs = File.OpenRead(extFile);
                MergeJsonStream(fs);
            }
        }

        /// <summary>
        /// Parse errors are not caught here, so they reach the constructor or SetLanguage caller.
        /// </summary>
        private void MergeJsonStream(Stream stream)
        {
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            foreach (var prop in root.EnumerateObject())
            {
                // Every top-level property, including LanguageCode and LanguageName, becomes an
                // entry; a JSON null becomes "", while a number or object value makes GetString
                // throw.
                _strings[prop.Name] = prop.Value.GetString() ?? "";
            }
        }

        public string Format(string key, params object[] args)
        {
            string format = this[key];
            try
            {
                // Example: a key mapped to "{0} of {1}" with args 3 and 10 gives "3 of 10"; a
                // malformed pattern or too few args returns the raw pattern instead.
                return string.Format(format, args);
            }
            catch
            {
                return format;
            }
        }
    }
}
