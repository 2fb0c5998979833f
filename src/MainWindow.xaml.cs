/*
 * Runs the setup wizard for either an install or an uninstall, which the constructor chooses. In
 * uninstall mode it resolves the install folder and either shows a refusal result or the
 * confirmation page. In install mode it detects an earlier install and presets the scope and
 * folder. Show is the one place that switches pages and sets the buttons, and UpdateTexts rewrites
 * every localized text, including on a change of language. The install and the uninstall run on
 * worker threads; every outcome goes through ShowResult, which records the exit code. OnClosing
 * and OnClosed turn that code into the process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using AppInstaller.Core;

namespace AppInstaller
{
    /// <summary>
    /// The wizard: one page at a time, for the install or for the uninstall. Every run ends in
    /// OnClosed, which finishes the log and shuts down with the exit code that /? lists: 0 done,
    /// 1 nothing to uninstall or no rights to, 2 closed before the install started, 4 failed,
    /// 5 cancelled while installing.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The Uninstall page serves both as the confirmation page and as the progress page of the
        /// uninstall; UninstallProgress shows while _busy is set.
        /// </summary>
        private enum Page { Welcome, License, Folder, Progress, Uninstall, Result }

        private readonly bool _uninstallMode;
        private readonly CommandLineOptions _options;
        private readonly InstallerConfig _config = InstallerConfig.Load();
        private readonly LocalizationManager _text = LocalizationManager.Instance;
        /// <summary>
        /// Null in uninstall mode and when no registered install is found; when set, it selects the
        /// upgrade, reinstall or downgrade notice.
        /// </summary>
        private readonly ExistingInstall? _existing;
        private readonly bool _hasLicense;
        /// <summary>
        /// Assigned only in uninstall mode; a null value there makes the constructor show the
        /// "NotInstalled" refusal.
        /// </summary>
        private readonly string? _uninstallDir;
        private Page _page;
        /// <summary>Set while the install or the uninstall runs; the window cannot close then.</summary>
        private bool _busy;
        /// <summary>
        /// Non-null only while an install runs, from StartInstall until ShowResult. Its presence
        /// keeps Cancel enabled and makes Cancel stop the install instead of closing the window.
        /// </summary>
        private CancellationTokenSource? _installCancel;
        /// <summary>Null until the run has an outcome; closing before that counts as 2.</summary>
        private int? _exitCode;
        /// <summary>
        /// Resource keys, not texts, so UpdateTexts can show them again in a newly chosen language.
        /// </summary>
        private string? _stepKey;
        private string? _folderErrorKey;
        /// <summary>
        /// Set only after a successful install; OnClosed launches it when the launch box is
        /// checked.
        /// </summary>
        private string? _installedExe;

        public MainWindow(bool isUninstallMode, CommandLineOptions options)
        {
            InitializeComponent();
            _uninstallMode = isUninstallMode;
            _options = options;
            DataContext = _text;
            // Texts with values are set here in code, so they are redrawn on a change of language.
            _text.PropertyChanged += (_, _) => UpdateTexts();
            DescriptionText.Text = _config.Description;

            if (_uninstallMode)
            {
                // The running exe's path lets Uninstall.exe inside the install folder find its own
                // install.
                _uninstallDir = UninstallerEngine.ResolveInstallDirectory(_config, options.InstallDirectory, Environment.ProcessPath);
                // Said and logged as the silent run does, and ends with 1.
                string? refusalKey = _uninstallDir == null ? "NotInstalled"
                    : UninstallerEngine.RequiresElevation(_config, _uninstallDir) ? "UninstallNeedsAdmin" : null;
                if (refusalKey != null)
                {
                    string refusal = _text.Format(refusalKey, _config.AppName);
                    InstallLog.Error(refusal);
                    ShowResult(1, "UninstallTitle", refusal);
                }
                else
                {
                    Show(Page.Uninstall);
                }
                // Uninstall mode skips the install setup, so _hasLicense stays false and _existing
                // stays null.
                return;
            }

            _hasLicense = LicenseManager.HasLicense();
            _existing = UpgradeManager.Detect(_config);
            UpgradeNotice.Visibility = _existing != null ? Visibility.Visible : Visibility.Collapsed;
            // Preset as the silent run resolves them; the handlers come after, so presetting the
            // scope does not replace the folder.
            bool allUsers = App.ResolveAllUsers(options, _config, _existing);
            FolderBox.Text = App.ResolveTargetDirectory(options, _config, _existing, allUsers);
            (allUsers ? AllUsersRadio : CurrentUserRadio).IsChecked = true;
            AllUsersRadio.Checked += OnScopeChanged;
            CurrentUserRadio.Checked += OnScopeChanged;
            Show(Page.Welcome);
        }

        /// <summary>
        /// _page is set before UpdateTexts, which labels Next from it. While the uninstall is busy,
        /// _installCancel is null, so Cancel is disabled; while the install is busy, Cancel stays
        /// enabled.
        /// </summary>
        private void Show(Page page)
        {
            _page = page;
            WelcomePage.Visibility = Visible(page == Page.Welcome);
            LicensePage.Visibility = Visible(page == Page.License);
            FolderPage.Visibility = Visible(page == Page.Folder);
            ProgressPage.Visibility = Visible(page == Page.Progress);
            UninstallPage.Visibility = Visible(page == Page.Uninstall);
            ResultPage.Visibility = Visible(page == Page.Result);
            UninstallProgress.Visibility = Visible(_busy);
            FolderError.Visibility = Visible(_folderErrorKey != null);
            BackButton.Visibility = Visible(page == Page.License || page == Page.Folder);
            CancelButton.Visibility = Visible(page != Page.Result);
            CancelButton.IsEnabled = !_busy || _installCancel != null;
            // On the License page Next stays disabled until the license is accepted;
            // OnAcceptChanged keeps it in step when the box is ticked.
            NextButton.IsEnabled = !_busy && (page != Page.License || AcceptBox.IsChecked == true);
            UpdateTexts();
        }

        private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        private void UpdateTexts()
        {
            string header = _text.Format(_uninstallMode ? "UninstallTitle" : "WindowTitle", _config.AppName);
            Title = header;
            HeaderText.Text = header;
            WelcomeTitle.Text = _text.Format("WelcomeTitle", _config.AppName);
            WelcomeVersion.Text = _text.Format("WelcomeVersion", _config.AppVersion, _config.Publisher);
            WelcomeText.Text = _text.Format("WelcomeText", _config.AppName);
            if (_existing != null)
            {
                // As the silent run logs it: positive an upgrade, zero a reinstall, negative a downgrade.
                int comparison = UpgradeManager.CompareVersions(_config.AppVersion, _existing.DisplayVersion);
                UpgradeText.Text = _text.Format(comparison > 0 ? "UpgradeNotice" : comparison == 0 ? "ReinstallNotice" : "DowngradeNotice", _existing.DisplayVersion);
            }
            // The license is read again for the current language code on every refresh, so
            // switching language switches the license too.
            if (_hasLicense)
                LicenseBox.Text = LicenseManager.GetLicenseText(_text.CurrentLanguage.Code);
            FolderText.Text = _text.Format("FolderText", _config.AppName);
            FolderErrorText.Text = _folderErrorKey == null ? "" : _text[_folderErrorKey];
            InstallingTitle.Text = _text.Format("InstallingTitle", _config.AppName);
            StepText.Text = _stepKey == null ? "" : _text[_stepKey];
            UninstallTitle.Text = header;
            // Shows the confirmation with the resolved folder before the uninstall starts, and the
            // progress text while it runs.
            UninstallText.Text = _busy ? _text.Format("Uninstalling", _config.AppName) : _text.Format("UninstallConfirm", _config.AppName, _uninstallDir ?? "");
            LaunchBox.Content = _text.Format("LaunchApp", _config.AppName);
            // On the Result page the button reads "Finish" only for exit code 0 and "Close" for
            // any other code.
            NextButton.Content = _text[_page switch
            {
                Page.Folder => "Install",
                Page.Uninstall => "Uninstall",
                Page.Result => _exitCode == 0 ? "Finish" : "Close",
                _ => "Next"
            }];
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            switch (_page)
            {
                case Page.Welcome:
                    Show(_hasLicense ? Page.License : Page.Folder);
                    break;
                case Page.License:
                    Show(Page.Folder);
                    break;
                case Page.Folder:
                    GoOnFromFolder();
                    break;
                case Page.Uninstall:
                    RunUninstall();
                    break;
                case Page.Result:
                    Close();
                    break;
            }
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            // Back from Folder returns to License only when there is a license; Back from License
            // always returns to Welcome.
            Show(_page == Page.Folder && _hasLicense ? Page.License : Page.Welcome);
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Only an install can be cancelled; during the uninstall Show keeps this button
            // disabled.
            if (_installCancel != null)
            {
                // The install stops at its next step and ends with 5.
                _installCancel.Cancel();
                CancelButton.IsEnabled = false;
                return;
            }
            Close();
        }

        private void OnAcceptChanged(object sender, RoutedEventArgs e)
        {
            NextButton.IsEnabled = AcceptBox.IsChecked == true;
        }

        private void OnScopeChanged(object sender, RoutedEventArgs e)
        {
            // Any folder the user typed or browsed is replaced by the default folder of the newly
            // chosen scope.
            FolderBox.Text = ScopeManager.GetDefaultInstallDirectory(_config, AllUsersRadio.IsChecked == true);
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = _text["FolderDialogTitle"] };
            // The dialog opens at the parent of the current folder, because the target folder
            // itself usually does not exist yet.
            string? parent = Path.GetDirectoryName(FolderBox.Text.Trim());
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                dialog.InitialDirectory = parent;
            if (dialog.ShowDialog(this) == true)
                FolderBox.Text = dialog.FolderName;
        }

        private void GoOnFromFolder()
        {
            string folder = FolderBox.Text.Trim();
            bool allUsers = AllUsersRadio.IsChecked == true;
            // Clearing the error first makes a message from an earlier attempt disappear once the
            // input is accepted.
            _folderErrorKey = null;
            if (folder.Length == 0)
            {
                _folderErrorKey = "FolderEmpty";
                Show(Page.Folder);
                return;
            }

            // An all-users install needs elevation. This process starts itself again through the
            // shell with the runas verb, which Windows only honours with shell execute, and passes
            // on the folder, language, log path and flags.
            if (allUsers && !ScopeManager.IsAdministrator())
            {
                string arguments = CommandLineOptions.BuildElevationCommandLine(folder, _text.CurrentLanguage.Code, InstallLog.FilePath, _options.NoIcons, _options.SuppressMessageBoxes);
                try
                {
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments) { UseShellExecute = true, Verb = "runas" })?.Dispose();
                }
                catch (Exception ex)
                {
                    // Declining the elevation prompt lands here (ERROR_CANCELLED).
                    InstallLog.Write("Elevation for an all-users install was not granted: " + ex.Message);
                    _folderErrorKey = "ElevationDeclined";
                    Show(Page.Folder);
                    return;
                }

                InstallLog.Write("Restarted elevated to install for all users: " + arguments);
                // The elevated copy carries on; this one hands over with 0.
                _exitCode = 0;
                Close();
                return;
            }

            StartInstall(folder, allUsers);
        }

        private async void StartInstall(string targetDir, bool allUsers)
        {
            // _busy and _installCancel are set before Show, so Show disables Next and leaves
            // Cancel enabled.
            _busy = true;
            _installCancel = new CancellationTokenSource();
            InstallProgress.Value = 0;
            Show(Page.Progress);
            App.LogTarget(_config, targetDir, allUsers, _existing);

            // Progress<T> created on the UI thread posts each report back to that thread, so these
            // handlers can touch controls while App.InstallAsync runs under Task.Run.
            var steps = new Progress<string>(key =>
            {
                _stepKey = key;
                StepText.Text = _text[key];
            });
            var progress = new Progress<(int percent, string currentStep)>(report =>
            {
                // Hooks always report 0, so the bar only ever moves forward.
                InstallProgress.Value = Math.Max(InstallProgress.Value, report.percent);
                // DetailText shows the step's own text as reported, not a resource key.
                DetailText.Text = report.currentStep;
            });

            try
            {
                CancellationToken token = _installCancel.Token;
                await Task.Run(() => App.InstallAsync(_options, _config, targetDir, allUsers, steps, progress, token));
                // Set only on success, so a failed or cancelled install never offers a launch.
                _installedExe = Path.Combine(targetDir, _config.MainExecutable);
                ShowResult(0, "FinishTitle", _text.Format("FinishText", _config.AppName));
            }
            catch (OperationCanceledException)
            {
                InstallLog.Write("Cancelled by the user; steps already done are left in place.");
                ShowResult(5, "CancelledTitle", _text.Format("CancelledText", targetDir));
            }
            catch (Exception ex)
            {
                ShowFailure("FailedText", ex);
            }
        }

        /// <summary>
        /// No cancellation source is created here, so neither Cancel nor closing the window can
        /// stop a running uninstall.
        /// </summary>
        private async void RunUninstall()
        {
            _busy = true;
            Show(Page.Uninstall);
            InstallLog.Write("Target directory: " + _uninstallDir);
            InstallLog.Section("Uninstalling");
            try
            {
                // _uninstallDir is non-null here: the Uninstall page is shown only after the
                // constructor resolved a folder.
                await Task.Run(() => UninstallerEngine.StartUninstallProcess(_config, _uninstallDir!));
                ShowResult(0, "UninstallTitle", _text.Format("UninstallDone", _config.AppName));
            }
            catch (Exception ex)
            {
                ShowFailure("UninstallFailed", ex);
            }
        }

        private void ShowFailure(string textKey, Exception ex)
        {
            // A null path from the crash log leaves the message without the log line.
            string? crashPath = InstallLog.WriteCrashLog(_config.AppName, _config.AppVersion, ex);
            string message = _text.Format(textKey, _config.AppName, ex.Message);
            if (crashPath != null)
                message += Environment.NewLine + Environment.NewLine + _text.Format("FailedLogPath", crashPath);
            ShowResult(4, "FailedTitle", message);
        }

        private void ShowResult(int exitCode, string titleKey, string message)
        {
            _busy = false;
            // Clearing the source lets Cancel close the window again and stops OnClosing from
            // blocking the close.
            _installCancel?.Dispose();
            _installCancel = null;
            _exitCode = exitCode;
            ResultTitle.Text = _text.Format(titleKey, _config.AppName);
            ResultText.Text = message;
            // Resource references pick the brushes by key, green-style keys for code 0 and danger
            // keys otherwise, and follow later changes to those resources.
            ResultBox.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, exitCode == 0 ? "SuccessTintBrush" : "DangerTintBrush");
            ResultBox.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, exitCode == 0 ? "SuccessBrush" : "DangerBrush");
            // The launch box appears only after a successful install whose configuration asks for
            // it.
            LaunchBox.Visibility = Visible(exitCode == 0 && !_uninstallMode && _config.LaunchAfterInstall);
            Show(Page.Result);
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_busy)
            {
                // Closing while the install runs cancels it instead; the uninstall runs to its end.
                e.Cancel = true;
                _installCancel?.Cancel();
                return;
            }
            // ??= keeps any outcome already recorded; closing from Welcome, License or Folder sets
            // 2.
            _exitCode ??= 2;
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            // Launches only when the box was both offered and ticked, and only after the window
            // has closed.
            if (_installedExe != null && LaunchBox.Visibility == Visibility.Visible && LaunchBox.IsChecked == true)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(_installedExe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(_installedExe) })?.Dispose();
                    InstallLog.Write("Launched " + _installedExe + ".");
                }
                catch (Exception ex)
                {
                    InstallLog.Write("Could not launch " + _installedExe + ": " + ex.Message);
                }
            }

            // The same default as in OnClosing, for a close that did not pass through it.
            int exitCode = _exitCode ?? 2;
            InstallLog.Finish(exitCode);
            Application.Current.Shutdown(exitCode);
        }
    }
}
