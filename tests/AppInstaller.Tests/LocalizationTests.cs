/*
 * Tests LocalizationManager with a language file xx.json written to a Languages folder beside the
 * test binary. Keys the file translates come from it, others fall back to English, and an unknown
 * key comes back as the key itself. Format fills {n} placeholders.
 */
using System;
using System.IO;
using AppInstaller.Core;
using Xunit;

namespace AppInstaller.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void Language_FallsBackToEnglishForAMissingKeyAndFormatsValues()
        {
            // A language beside the exe, as an installer's author may ship one.
            string folder = Path.Combine(AppContext.BaseDirectory, "Languages");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "xx.json"), "{ \"LanguageCode\": \"xx\", \"LanguageName\": \"Test\", \"Next\": \"Weiter\", \"WelcomeTitle\": \"Willkommen, {0}\" }");
            try
            {
                var text = new LocalizationManager();
                text.SetLanguage("xx");

                Assert.Equal("xx", text.CurrentLanguage.Code);
                Assert.Equal("Weiter", text["Next"]);
                Assert.Equal("Back", text["Back"]);
                Assert.Equal("NoSuchKey", text["NoSuchKey"]);
                Assert.Equal("Willkommen, Tool", text.Format("WelcomeTitle", "Tool"));
                // FailedText is not in xx.json, so English is used. With one argument for two
                // placeholders, the unformatted text, {0} included, is expected back instead of an
                // exception.
                Assert.Equal("{0} could not be installed: {1}", text.Format("FailedText", "Tool"));

                // Switching back to English must drop the xx texts.
                text.SetLanguage("en");
                Assert.Equal("Next", text["Next"]);
            }
            finally
            {
                // Deleted recursively so that no xx language is left in the output folder for
                // later tests or runs.
                Directory.Delete(folder, true);
            }
        }
    }
}
