/*
 * Exercises the per-user PATH, Run-at-startup and file association jobs by calling each with its
 * machine-wide flag set to false, then reading the results back from keys under HKEY_CURRENT_USER.
 * Each test starts from the same layout: the constructor creates the Environment and Run keys, and
 * Dispose deletes the Environment and Software trees. That keeps association keys under
 * Software\Classes from leaking between tests.
 */
using System;
using AppInstaller.Core;
using Microsoft.Win32;
using Xunit;

namespace AppInstaller.Tests
{
    /// <summary>EnvironmentManager and FileAssociationManager on the registry stand-in.</summary>
    public class RegistryJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so these keys are recreated before each one.
        /// </summary>
        public RegistryJobsTests()
        {
            // Keys that every Windows profile has.
            Registry.CurrentUser.CreateSubKey("Environment").Dispose();
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
        }

        public void Dispose()
        {
            // Passing false makes a tree that is already missing no error, so Dispose also works
            // after a test that failed early.
            Registry.CurrentUser.DeleteSubKeyTree("Environment", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software", false);
        }

        [Fact]
        public void Path_IsAddedOnceAndRemovedWithoutTouchingOtherEntries()
        {
            // Path is stored as ExpandString with an unexpanded variable. The test can then check
            // that the job keeps %USERPROFILE% as written instead of saving its expanded form.
            using (RegistryKey env = Registry.CurrentUser.OpenSubKey("Environment", true)!)
                env.SetValue("Path", @"%USERPROFILE%\bin;C:\Tools", RegistryValueKind.ExpandString);

            EnvironmentManager.AddToPath(@"C:\Apps\Tool", false);
            // The trailing backslash must count as the same entry. The expected value shows the
            // folder appended only once, at the end.
            EnvironmentManager.AddToPath(@"C:\Apps\Tool\", false);
            Assert.Equal(@"%USERPROFILE%\bin;C:\Tools;C:\Apps\Tool", ReadPath());

            // The lower-case spelling must still match the stored entry, and the two other entries
            // must stay in their original order.
            EnvironmentManager.RemoveFromPath(@"c:\apps\tool", false);
            Assert.Equal(@"%USERPROFILE%\bin;C:\Tools", ReadPath());
        }

        private static string? ReadPath()
        {
            using RegistryKey env = Registry.CurrentUser.OpenSubKey("Environment")!;
            // DoNotExpandEnvironmentNames returns the raw stored text, so %USERPROFILE% is
            // compared literally.
            return env.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }

        [Fact]
        public void StartupEntry_IsSetQuotedAndRemoved()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            EnvironmentManager.SetRunAtStartup("Tool", @"C:\Apps\Tool\tool.exe", false);
            // The value must be the exe path wrapped in double quotes, with no arguments.
            Assert.Equal("\"C:\\Apps\\Tool\\tool.exe\"", Registry.CurrentUser.OpenSubKey(run)!.GetValue("Tool"));

            EnvironmentManager.RemoveRunAtStartup("Tool", false);
            Assert.Null(Registry.CurrentUser.OpenSubKey(run)!.GetValue("Tool"));
        }

        [Fact]
        public void Association_IsRegisteredWithItsCommandAndContextMenu()
        {
            // The extension is given without a dot, yet the key checked below is ".tdoc", so
            // Register must add the dot. The verb's key name at the last assert is the text with
            // its spaces removed, and the text itself becomes the default value.
            var association = new FileAssociation { Extension = "tdoc", ProgId = "Tool.Document", AddExplorerContextMenu = true, ContextMenuVerb = "Edit with Tool" };

            FileAssociationManager.Register(association, @"C:\Apps\Tool\tool.exe", false);

            using RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes")!;
            Assert.Equal("Tool.Document", classes.OpenSubKey(".tdoc")!.GetValue(""));
            Assert.Equal("\"C:\\Apps\\Tool\\tool.exe\" \"%1\"", classes.OpenSubKey(@"Tool.Document\shell\open\command")!.GetValue(""));
            Assert.Equal(@"C:\Apps\Tool\tool.exe,0", classes.OpenSubKey(@"Tool.Document\DefaultIcon")!.GetValue(""));
            Assert.Equal("Edit with Tool", classes.OpenSubKey(@"Tool.Document\shell\EditwithTool")!.GetValue(""));
        }

        [Fact]
        public void Unregister_LeavesAnExtensionAnotherProgramHasClaimed()
        {
            // This extension has its dot, unlike the previous test, so both spellings are covered.
            var association = new FileAssociation { Extension = ".tdoc", ProgId = "Tool.Document" };
            FileAssociationManager.Register(association, @"C:\Apps\Tool\tool.exe", false);
            FileAssociationManager.Register(new FileAssociation { Extension = ".tlog", ProgId = "Tool.Document" }, @"C:\Apps\Tool\tool.exe", false);
            // Pointing .tdoc at another ProgId simulates a program that claimed the extension
            // after the install.
            using (RegistryKey ext = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.tdoc", true)!)
                ext.SetValue("", "Other.Program");

            // Unregister must leave .tdoc alone because its default no longer names Tool.Document.
            // The unclaimed .tlog and, by the end, the ProgId key itself must go.
            FileAssociationManager.Unregister(association, false);
            FileAssociationManager.Unregister(new FileAssociation { Extension = ".tlog", ProgId = "Tool.Document" }, false);

            using RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes")!;
            Assert.Equal("Other.Program", classes.OpenSubKey(".tdoc")!.GetValue(""));
            Assert.Null(classes.OpenSubKey(".tlog"));
            Assert.Null(classes.OpenSubKey("Tool.Document"));
        }
    }
}
