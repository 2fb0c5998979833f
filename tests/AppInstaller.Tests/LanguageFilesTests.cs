/*
 * Checks the language JSON files embedded in the test assembly under the Languages prefix. There
 * must be 14 of them, each named after its LanguageCode, and each must hold every key of en.json
 * with the same set of {n} placeholders.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace AppInstaller.Tests
{
    public class LanguageFilesTests
    {
        private const string Prefix = "AppInstaller.Resources.Languages.";

        private static Dictionary<string, string> Read(string resource)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }

        /// <summary>
        /// Reduces a text to its distinct placeholders, sorted and comma-joined, so "{1} of {0},
        /// {0}" gives "{0},{1}". A translation may therefore reorder or repeat placeholders, but
        /// not add or drop one.
        /// </summary>
        private static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(p => p));

        [Fact]
        public void EveryLanguage_IsNamedByItsCodeAndTranslatesEveryKeyWithItsPlaceholders()
        {
            Dictionary<string, string> english = Read(Prefix + "en.json");
            string[] resources = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.StartsWith(Prefix)).ToArray();
            Assert.Equal(14, resources.Length);

            foreach (string resource in resources)
            {
                Dictionary<string, string> language = Read(resource);
                // The code is the resource name minus the prefix and ".json", so
                // "…Languages.fr.json" must declare "fr".
                Assert.Equal(resource.Substring(Prefix.Length, resource.Length - Prefix.Length - ".json".Length), language["LanguageCode"]);
                // Only the keys of en.json are checked, so extra keys in a translation pass.
                foreach (var (key, text) in english)
                {
                    Assert.True(language.ContainsKey(key), resource + " lacks " + key);
                    Assert.True(Placeholders(text) == Placeholders(language[key]), resource + ": " + key + " has other placeholders");
                }
            }
        }
    }
}
