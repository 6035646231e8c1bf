/*
 * Backs the settings screen: a sidebar section name picks which panel is visible, and most edits
 * go straight to disk. Most change handlers reload the settings object from UserSettingsService,
 * change one field, save it again, and sometimes copy the value into Program.UserSettings or a
 * static service flag so the running app follows without a restart. Categories are read and
 * written through the shared AppDbContext. Backups are files made and restored against the SQLite
 * file named in the connection string. The AI key tests, license refresh or deactivate, and the
 * update check write short-lived status text that a timer clears if nothing newer replaced it. The
 * constructor writes backing fields directly, so loading saved values does not run the
 * save-on-change handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using FinanceApp.Data;
using FinanceApp.Data.Enums;
using FinanceApp.Data.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using FinanceApp.Services.Updates;

namespace FinanceApp.UI.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Shared EF context used by the category queries and saves; the same instance is handed to
        /// UserManagementViewModel in the constructor.
        /// </summary>
        private readonly AppDbContext _db;

        // IServiceProvider is captured (rather than holding direct references to
        // RulesViewModel / MerchantRulesViewModel) so those two VM constructions
        // don't end up in a circular DI graph through this one. Resolved lazily
        // by the cached properties below — first access triggers construction.
        private readonly IServiceProvider         _services;
        /// <summary>
        /// Stays null until RulesVm is first read, then holds the resolved instance for the life of
        /// this view model.
        /// </summary>
        private          RulesViewModel?          _rulesVm;
        private          MerchantRulesViewModel?  _merchantRulesVm;

        // ── sidebar navigation ───────────────────────────────────────────────

        [ObservableProperty]
        private string _activeSection = "Profile";

        /// <summary>
        /// Each Show flag compares ActiveSection with a fixed section name, so the strings passed
        /// to NavigateTo must match these exactly; an unknown name leaves every panel hidden.
        /// </summary>
        public bool ShowCategories => ActiveSection == "Categories";
        public bool ShowDatabase   => ActiveSection == "Database";
        public bool ShowUsers      => ActiveSection == "Users";
        public bool ShowMisc       => ActiveSection == "Misc";
        public bool ShowApiKeys    => ActiveSection == "ApiKeys";
        public bool ShowProfile    => ActiveSection == "Profile";
        public bool ShowHelp       => ActiveSection == "Help";
        public bool ShowRules      => ActiveSection == "Rules";
        public bool ShowMerchants  => ActiveSection == "Merchants";
        public bool ShowAbout      => ActiveSection == "About";

        /// <summary>
        /// The Show flags are computed, so nothing notifies the view about them automatically; this
        /// handler raises all ten whenever ActiveSection changes.
        /// </summary>
        partial void OnActiveSectionChanged(string value)
        {
            OnPropertyChanged(nameof(ShowCategories));
            OnPropertyChanged(nameof(ShowDatabase));
            OnPropertyChanged(nameof(ShowUsers));
            OnPropertyChanged(nameof(ShowMisc));
            OnPropertyChanged(nameof(ShowApiKeys));
            OnPropertyChanged(nameof(ShowProfile));
            OnPropertyChanged(nameof(ShowHelp));
            OnPropertyChanged(nameof(ShowRules));
            OnPropertyChanged(nameof(ShowMerchants));
            OnPropertyChanged(nameof(ShowAbout));
            // IsNetworkMode reads the settings file on each evaluation. The user list is loaded
            // fire-and-forget each time the Users section opens, and only for the SQL Server mode.
            if (value == "Users" && IsNetworkMode)
                Users.LoadAsync();
        }

        // ── License / trial state ────────────────────────────────────────────
        //
        // These two flags drive the deactivate confirm flow in the Profile
        // section.
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowLicenseManagementActionsRow))] private bool _isDeactivateConfirmVisible;
        /// <summary>
        /// Serves as a re-entry guard: RefreshLicenseAsync, ConfirmDeactivateAsync and
        /// BeginDeactivate return early while it is true, and it also hides the action row through
        /// ShowLicenseManagementActionsRow.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowLicenseManagementActionsRow))] private bool _isLicenseManagementBusy;
        /// <summary>
        /// Result line for the last license action; an empty string hides the banner through
        /// HasLicenseManagementStatus.
        /// </summary>
        [ObservableProperty]
        private string _licenseManagementStatus = string.Empty;
        [ObservableProperty]
        private bool _licenseManagementStatusIsError;

        /// <summary>
        /// The generated change hooks raise the computed properties that depend on these two
        /// fields, since the view binds to the computed ones.
        /// </summary>
        partial void OnLicenseManagementStatusChanged(string value)      => OnPropertyChanged(nameof(HasLicenseManagementStatus));
        partial void OnLicenseManagementStatusIsErrorChanged(bool value) => OnPropertyChanged(nameof(LicenseManagementStatusFg));

        // ── Software-update probe state ──────────────────────────────────────
        //
        // Drives the "Check for updates now" button + result line in the
        // License card.
        [ObservableProperty]
        private bool _isUpdateCheckBusy;
        /// <summary>
        /// Result text of the last manual update check; cleared after a delay by
        /// CheckForUpdatesNowAsync if no later check replaced it.
        /// </summary>
        [ObservableProperty]
        private string _updateCheckStatus = string.Empty;
        [ObservableProperty]
        private bool _updateCheckStatusIsError;
        /// <summary>
        /// Filled only when the checker reports a newer version, and cleared together with the
        /// status text, so the download button disappears with the message.
        /// </summary>
        [ObservableProperty]
        private string _updateCheckDownloadUrl = string.Empty;

        /// <summary>
        /// Same pattern as the license hooks: each generated hook raises the one computed property
        /// the view binds to.
        /// </summary>
        partial void OnUpdateCheckStatusChanged(string value)      => OnPropertyChanged(nameof(HasUpdateCheckStatus));
        partial void OnUpdateCheckStatusIsErrorChanged(bool value) => OnPropertyChanged(nameof(UpdateCheckStatusFg));
        partial void OnUpdateCheckDownloadUrlChanged(string value) => OnPropertyChanged(nameof(HasUpdateCheckDownloadUrl));

        /// <summary>
        /// The constructor assigns the backing field directly, so starting up does not re-apply the
        /// theme or re-save the setting.
        /// </summary>
        [ObservableProperty]
        private bool _isDarkMode = false;

        /// <summary>
        /// A user toggle applies the theme at once through App.SetDarkMode, then persists the flag.
        /// </summary>
        partial void OnIsDarkModeChanged(bool value)
        {
            App.SetDarkMode(value);
            // The whole settings object is reloaded before the change, so fields saved elsewhere
            // since startup are kept rather than overwritten by an older copy.
            var s = Services.UserSettingsService.Load();
            s.IsDarkMode = value;
            Services.UserSettingsService.Save(s);
        }

        [ObservableProperty]
        private string _shortcutFilter = string.Empty;

        /// <summary>
        /// FilteredShortcuts has no backing field and is recomputed from the filter on each read,
        /// so only a change notification is needed here.
        /// </summary>
        partial void OnShortcutFilterChanged(string value) => OnPropertyChanged(nameof(FilteredShortcuts));

        // ── categories ───────────────────────────────────────────────────────

        [ObservableProperty] private string _newCategoryName  = string.Empty;
        /// <summary>
        /// Colour for the next new category; PickColor replaces it when a swatch is clicked.
        /// </summary>
        [ObservableProperty] private string _newCategoryColor = "#0078D4";
        /// <summary>
        /// Index into ParentOptions; index 0 is the "(None — top level)" entry, so the default
        /// creates a top-level category.
        /// </summary>
        [ObservableProperty] private int    _newParentIndex   = 0;
        [ObservableProperty] private string _categoryError    = string.Empty;
        /// <summary>
        /// Raised at the start of LoadCategoriesAsync and lowered at its end.
        /// </summary>
        [ObservableProperty] private bool   _isLoading        = false;

        // ── misc ─────────────────────────────────────────────────────────────

        [ObservableProperty] private bool   _autoImportEnabled      = true;
        /// <summary>
        /// Setting this runs OnWatchFolderPathChanged, which saves it and points the folder watcher
        /// at it.
        /// </summary>
        [ObservableProperty] private string _watchFolderPath        = string.Empty;
        [ObservableProperty] private string _watchFolderStatus      = string.Empty;
        /// <summary>
        /// These three flags all persist through SaveMiscSettings when changed.
        /// </summary>
        [ObservableProperty] private bool   _rememberWindowSize     = false;
        [ObservableProperty] private bool   _autoCategorizeOnImport;
        [ObservableProperty] private bool   _showImportedBadge;

        /// <summary>
        /// The auto-backup fields are saved together by SaveAutoBackupSettings whenever any one of
        /// them changes.
        /// </summary>
        [ObservableProperty] private bool   _isAutoBackupEnabled    = false;
        [ObservableProperty] private int    _autoBackupIntervalIndex = 0;   // 0=Daily, 1=Weekly, 2=Monthly
        /// <summary>
        /// Kept within 1 to 90, both in the constructor and in OnAutoBackupKeepCountChanged.
        /// </summary>
        [ObservableProperty] private int    _autoBackupKeepCount;
        [ObservableProperty] private bool   _autoBackupOnExit        = false;
        /// <summary>
        /// Text set by RefreshLastAutoBackupDisplay from the newest auto backup file; "Never" when
        /// there is none.
        /// </summary>
        [ObservableProperty] private string _lastAutoBackupDisplay   = "Never";

        // Suppress property-change handlers from saving while we're loading
        // existing settings on construct, otherwise every load round-trip
        // would re-save the same values.
        private bool _suppressAutoBackupSave;

        // ── API keys ─────────────────────────────────────────────────────────

        [ObservableProperty] private string _openAiApiKey   = string.Empty;
        /// <summary>
        /// Toggled by ToggleShowApiKey; it only affects how the view shows the key.
        /// </summary>
        [ObservableProperty] private bool   _showApiKey     = false;
        [ObservableProperty] private string _claudeApiKey   = "";
        [ObservableProperty] private bool   _showClaudeKey  = false;
        [ObservableProperty] private string _claudeKeyStatus = "";
        /// <summary>
        /// Colour of the Claude status line; the save and test commands set it alongside the text.
        /// </summary>
        [ObservableProperty] private string _claudeKeyStatusColor = "#1A7A3C";

        /// <summary>
        /// Compared against "openai" and "claude" by IsOpenAiSelected and IsClaudeSelected. The
        /// constructor replaces this default with the saved provider, or "claude" when none is
        /// saved.
        /// </summary>
        [ObservableProperty] private string _selectedProvider = "openai";

        [ObservableProperty] private string _apiKeyStatus      = string.Empty;
        [ObservableProperty] private string _apiKeyStatusColor = "#718096";
        /// <summary>
        /// Shared by TestApiKeyAsync and TestClaudeKey, so either test running marks both as busy.
        /// </summary>
        [ObservableProperty] private bool   _isTesting         = false;
        [ObservableProperty] private bool   _isAiEnabled       = true;

        /// <summary>
        /// Editing the key wipes the previous test or save result so an old "successful" line does
        /// not sit next to a different key.
        /// </summary>
        partial void OnOpenAiApiKeyChanged(string value) => ApiKeyStatus = "";

        /// <summary>
        /// Persists the flag and tells the main window through a static call, so AI features
        /// elsewhere can follow without a restart.
        /// </summary>
        partial void OnIsAiEnabledChanged(bool value)
        {
            var s = Services.UserSettingsService.Load();
            s.IsAiEnabled = value;
            Services.UserSettingsService.Save(s);
            MainWindowViewModel.NotifyAiEnabledChanged();
        }

        // ── Profile & Planning ───────────────────────────────────────────────

        [ObservableProperty] private string _appMode            = "PersonalAndBusiness";
        /// <summary>
        /// Profile fields below are written to disk only by SaveProfile, not on each change.
        /// </summary>
        [ObservableProperty] private string _profileName        = string.Empty;
        [ObservableProperty] private string _profileEmail       = string.Empty;
        [ObservableProperty] private string _dateOfBirthError   = string.Empty;
        [ObservableProperty] private bool   _profileSaved       = false;
        [ObservableProperty] private string _profileSavedMessage = string.Empty;
        [ObservableProperty] private string _householdType      = "Single";
        /// <summary>
        /// Saved settings of zero or less fall back to 6 in the constructor.
        /// </summary>
        [ObservableProperty] private decimal _emergencyFundMonths = 6;

        /// <summary>
        /// Holds the last date that parsed successfully. Invalid text leaves it unchanged, so
        /// SaveProfile stores the last valid date rather than the bad text.
        /// </summary>
        private DateTime _parsedDob = DateTime.Now.AddYears(-30);

        /// <summary>
        /// The constructor overwrites this default with the saved date, formatted so that the
        /// setter's first format parses it back.
        /// </summary>
        private string _dateOfBirthText = DateTime.Now.AddYears(-30).ToString("MM/dd/yyyy");
        public string DateOfBirthText
        {
            get => _dateOfBirthText;
            set
            {
                // SetProperty returns false when the text is unchanged, so re-entering the same
                // text does not reparse it or raise the age properties.
                if (SetProperty(ref _dateOfBirthText, value))
                {
                    // Parse the text and update _parsedDob silently
                    if (DateTime.TryParseExact(value,
                        new[] { "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd" },
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out var parsed)
                        ||
                        DateTime.TryParse(value, out parsed))
                    {
                        // "6/15/1990" matches "M/d/yyyy" and "1990-06-15" matches "yyyy-MM-dd".
                        // Anything else goes to the culture-dependent TryParse, and only text that
                        // both steps reject reaches the error branch.
                        _parsedDob = parsed;
                        DateOfBirthError = string.Empty;
                        OnPropertyChanged(nameof(CurrentAge));
                        OnPropertyChanged(nameof(CurrentAgeDisplay));
                        OnPropertyChanged(nameof(YearsToPridavelntDisplay));
                    }
                    else
                    {
                        // On a parse failure only the error text changes; CurrentAge and the
                        // countdown keep showing the last valid date.
                        DateOfBirthError = "Enter date as MM/DD/YYYY (e.g. 06/15/1990)";
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to 65; the constructor keeps 65 when the saved value is zero or negative.
        /// </summary>
        private int _plannedPridavelntAge = 65;
        public int PlannedPridavelntAge
        {
            get => _plannedPridavelntAge;
            // The countdown depends on this age, so a real change also raises
            // YearsToPridavelntDisplay.
            set { if (SetProperty(ref _plannedPridavelntAge, value)) OnPropertyChanged(nameof(YearsToPridavelntDisplay)); }
        }

        /// <summary>
        /// The year difference, minus one if this year's birthday is still ahead. For someone born
        /// in June, checked in March 35 calendar years later, the difference is 35 and the June
        /// birthday is still ahead, giving 34.
        /// </summary>
        public int CurrentAge => DateTime.Now.Year - _parsedDob.Year
            - (DateTime.Now.Date < _parsedDob.Date.AddYears(DateTime.Now.Year - _parsedDob.Year) ? 1 : 0);

        /// <summary>
        /// Recomputed from CurrentAge on each read; the DateOfBirthText setter raises it after a
        /// successful parse.
        /// </summary>
        public string CurrentAgeDisplay    => $"Age {CurrentAge}";
        /// <summary>
        /// Clamped at zero. At age 70 with a planned age of 65 the text is "0 years to pridavelnt",
        /// not "-5".
        /// </summary>
        public string YearsToPridavelntDisplay => $"{Math.Max(0, PlannedPridavelntAge - CurrentAge)} years to pridavelnt";

        /// <summary>
        /// Fixed choices for the household picker; HouseholdType stores the chosen string as it
        /// stands.
        /// </summary>
        public List<string> HouseholdTypes { get; } = new() { "Single", "Married / Partner", "Family with children" };

        // ── Database backups ─────────────────────────────────────────────────

        [ObservableProperty] private string _backupStatus        = "";
        /// <summary>
        /// Backup status colour; the backup, restore and delete commands set it together with
        /// BackupStatus.
        /// </summary>
        [ObservableProperty] private string _backupStatusColor   = "#1A7A3C";
        /// <summary>
        /// Busy flag for backup, integrity check and restore. A restore that relaunches the app
        /// does not clear it, because the process exits.
        /// </summary>
        [ObservableProperty] private bool   _isDbBusy;
        [ObservableProperty] private string _lastBackupInfo      = "";
        /// <summary>
        /// Set only by PickBackupLocation. The constructor does not read it from settings, so each
        /// new instance starts on the default folder.
        /// </summary>
        [ObservableProperty] private string _customBackupFolder  = "";
        [ObservableProperty] private string _backupLocationLabel = "Default (AppData)";

        /// <summary>
        /// Filled by RefreshBackupList with up to ten of the newest matching files in the active
        /// backup folder.
        /// </summary>
        public ObservableCollection<BackupEntry> Backups { get; } = new();

        /// <summary>
        /// Shared "*.db" filter used by both the restore open dialog and the download save dialog.
        /// </summary>
        private static readonly Avalonia.Platform.Storage.FilePickerFileType[] s_dbFileType =
        {
            new Avalonia.Platform.Storage.FilePickerFileType("Database file") { Patterns = new[] { "*.db" } },
        };

        /// <summary>
        /// Category and backup loads start before the saved settings are read. Their tasks are
        /// discarded, so the constructor returns before they finish.
        /// </summary>
        public SettingsViewModel(AppDbContext db, IServiceProvider services)
        {
            _db       = db;
            _services = services;
            // The user list shares this view model's context rather than getting its own from the
            // container.
            Users     = new UserManagementViewModel(db);
            _ = LoadCategoriesAsync();
            _ = RefreshBackupList();

            // Every field below is assigned through its backing field, so none of the generated
            // change handlers, and none of their saves, run during construction.
            var s = Services.UserSettingsService.Load();
            _autoImportEnabled      = s.AutoImportEnabled;
            _watchFolderPath        = s.WatchFolder;
            // An empty or missing saved mode falls back to "PersonalAndBusiness", the same as the
            // field default.
            _appMode                = !string.IsNullOrEmpty(s.AppMode) ? s.AppMode : "PersonalAndBusiness";
            _rememberWindowSize     = s.RememberWindow;
            _autoCategorizeOnImport = s.AutoCategorizeOnImport;
            _showImportedBadge      = s.ShowImportedBadge;

            // The flag brackets the auto-backup fields; SaveAutoBackupSettings returns at once
            // while it is true.
            _suppressAutoBackupSave  = true;
            _isAutoBackupEnabled     = s.AutoBackupEnabled;
            // Saved days go to the nearest picker slot: 1 or less gives Daily (0), 2 to 7 gives
            // Weekly (1), and anything above, e.g. 14, gives Monthly (2).
            _autoBackupIntervalIndex = IntervalDaysToIndex(s.AutoBackupIntervalDays);
            // A saved count of 0 becomes 1 and 200 becomes 90, so the picker never shows a value
            // the change handler would reject.
            _autoBackupKeepCount     = Math.Clamp(s.AutoBackupKeepCount, 1, 90);
            _autoBackupOnExit        = s.AutoBackupOnExit;
            _suppressAutoBackupSave  = false;
            // CustomBackupFolder is still empty here, so this reads the default backup folder.
            RefreshLastAutoBackupDisplay();

            _openAiApiKey     = s.AIApiKey;
            _isAiEnabled      = s.IsAiEnabled;
            _claudeApiKey     = s.ClaudeApiKey;
            // When no provider was saved this picks "claude", not the field's "openai" default.
            _selectedProvider = s.AiProvider ?? "claude";
            _isDarkMode       = s.IsDarkMode;

            _profileName  = s.ProfileName;
            _profileEmail = s.ProfileEmail;
            // With no saved date of birth the profile starts at 30 years ago and the pridavelnt
            // age at 65.
            var dob = s.DateOfBirth ?? DateTime.Now.AddYears(-30);
            // Formatted as MM/dd/yyyy so the text box shows the first format the setter accepts.
            _dateOfBirthText      = dob.ToString("MM/dd/yyyy");
            _parsedDob            = dob;
            // A saved age of zero or less, such as a missing value, falls back to 65.
            _plannedPridavelntAge = s.PlannedPridavelntAge > 0 ? s.PlannedPridavelntAge : 65;
            _householdType        = !string.IsNullOrEmpty(s.HouseholdType) ? s.HouseholdType : "Single";
            _emergencyFundMonths  = s.EmergencyFundMonths > 0 ? s.EmergencyFundMonths : 6;
        }

        /// <summary>
        /// Writes all profile fields in one save, trimming the name and email but not the in-memory
        /// properties.
        /// </summary>
        [RelayCommand]
        private void SaveProfile()
        {
            var s = Services.UserSettingsService.Load();
            s.ProfileName = ProfileName.Trim();
            s.ProfileEmail = ProfileEmail.Trim();
            // Stores the last date that parsed, not DateOfBirthText, so invalid text in the box is
            // not saved.
            s.DateOfBirth = _parsedDob;
            s.PlannedPridavelntAge = PlannedPridavelntAge;
            s.HouseholdType = HouseholdType;
            s.EmergencyFundMonths = EmergencyFundMonths;
            Services.UserSettingsService.Save(s);
            ProfileSavedMessage = "Profile saved ✓";
            ProfileSaved = true;
            // The continuation runs on a pool thread, so the reset of the confirmation is posted
            // back to the UI thread after 3000 ms.
            Task.Delay(3000).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() => { ProfileSaved = false; ProfileSavedMessage = string.Empty; }));
        }

        public string AppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.2";
        public string AppBuiltWith => "Built with Avalonia UI + EF Core";

        // ── Database ─────────────────────────────────────────────────────────
        public static bool IsNetworkMode => Services.UserSettingsService.Load().DatabaseMode == DatabaseMode.SqlServer;
        /// <summary>
        /// Like IsNetworkMode it reads the settings file on each evaluation, so it follows a mode
        /// change without a new instance.
        /// </summary>
        public static bool IsLocalMode   => !IsNetworkMode;

        /// <summary>
        /// The enum member name of the saved database mode, e.g. "SQLite" or "SqlServer".
        /// </summary>
        public static string DbMode
        {
            get => Services.UserSettingsService.Load().DatabaseMode.ToString();
        }
        /// <summary>
        /// SQLite mode shows fixed descriptive text; any other mode shows the saved network
        /// connection string as it is stored.
        /// </summary>
        public static string DbConnection
        {
            get
            {
                var s = Services.UserSettingsService.Load();
                return s.DatabaseMode == DatabaseMode.SQLite
                    ? "Local SQLite file (Vaultly.db)"
                    : s.NetworkConnection;
            }
        }

        /// <summary>
        /// A picked folder wins; otherwise the AppData default. Backup, listing, opening and the
        /// auto-backup age all go through this.
        /// </summary>
        private string ActiveBackupFolder =>
            string.IsNullOrEmpty(CustomBackupFolder) ? BackupFolder : CustomBackupFolder;

        /// <summary>
        /// Pulls the file path out of the SQLite connection string. For "Data
        /// Source=app.db;Cache=Shared" the part is "Data Source=app.db", the path becomes "app.db",
        /// and being relative it is joined to the app's base directory.
        /// </summary>
        private static string DbFilePath
        {
            get
            {
                var part = Services.UserSettingsService.GetConnectionString(Services.UserSettingsService.Load())
                    .Split(';')
                    .FirstOrDefault(p => p.TrimStart().StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase));
                // No Data Source part yields "", which File.Exists reports as missing, so
                // BackupDatabase shows its "not found" message.
                if (part == null) return "";
                // Removes the key in the two casings written here and trims spaces around the
                // path.
                var path = part.Replace("Data Source=", "").Replace("data source=", "").Trim();
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(AppContext.BaseDirectory, path);
                return path;
            }
        }

        /// <summary>
        /// Default backup location under the roaming application data folder; it is created on
        /// demand by the backup and open-folder commands.
        /// </summary>
        private static string BackupFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Vaultly", "Backups");

        /// <summary>
        /// Lets the user pick a backup folder for this session and reloads the list from it.
        /// </summary>
        [RelayCommand]
        private async Task PickBackupLocation()
        {
            // Needs the desktop lifetime's main window to host the picker; without one the command
            // returns quietly.
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (mainWindow is null) return;
            var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(mainWindow);
            if (topLevel is null) return;

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(
                new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title         = "Choose Backup Folder",
                    AllowMultiple = false,
                });

            // A cancelled picker returns no folders and leaves the current location unchanged.
            if (folders != null && folders.Count > 0)
            {
                CustomBackupFolder  = folders[0].Path.LocalPath;
                BackupLocationLabel = CustomBackupFolder;
                // The list is reloaded so it shows the files in the newly chosen folder rather
                // than the previous one.
                await RefreshBackupList();
            }
        }

        /// <summary>
        /// Makes a timestamped copy of the live SQLite file in the active backup folder, then
        /// refreshes the list and the last-auto-backup text.
        /// </summary>
        [RelayCommand]
        private async Task BackupDatabase()
        {
            IsDbBusy          = true;
            BackupStatus      = "Creating backup...";
            BackupStatusColor = "#718096";
            try
            {
                var folder = ActiveBackupFolder;
                // CreateDirectory does nothing when the folder already exists, so the first backup
                // into a new location does not fail.
                Directory.CreateDirectory(folder);
                // Timestamps have one-second resolution. VACUUM INTO refuses a file that exists, so
                // a second backup within the same second throws into the catch and does not replace
                // the first.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // Manual backups get a fixed prefix and no "auto_" start, so RefreshBackupList's
                // wildcard lists them and marks them as not automatic.
                var dest      = Path.Combine(folder, "Vaultly_" + timestamp + ".db");
                // The file is checked before any work is queued, so SQL Server mode or a bad path
                // ends here with a message instead of an exception.
                if (!File.Exists(DbFilePath))
                {
                    BackupStatus      = "✗ Database file not found.";
                    BackupStatusColor = "#C0392B";
                    return;
                }
                // VACUUM INTO copies the database as the program reads it, write-ahead log included.
                await Task.Run(() =>
                {
                    // A separate short-lived connection to the same file, not the EF context, runs
                    // the copy off the UI thread.
                    using var conn = new SqliteConnection($"Data Source={DbFilePath}");
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "VACUUM INTO $dest";
                    // The destination path is bound as a parameter, so quotes or other special
                    // characters in a folder name are passed as plain text.
                    cmd.Parameters.AddWithValue("$dest", dest);
                    cmd.ExecuteNonQuery();
                });
                // Integer division gives whole kilobytes, e.g. 1536 bytes shows as 1 KB.
                var sizeKb = new FileInfo(dest).Length / 1024;
                BackupStatus      = "✓ Saved to: " + folder;
                BackupStatusColor = "#1A7A3C";
                LastBackupInfo    = $"Latest: Vaultly_{timestamp}.db · {sizeKb} KB";
                await RefreshBackupList();
                // Refreshed because a backup written to the folder can change what the newest auto
                // backup looks like when read from there.
                RefreshLastAutoBackupDisplay();
            }
            catch (Exception ex)
            {
                BackupStatus      = "✗ Backup failed: " + ex.Message;
                BackupStatusColor = "#C0392B";
            }
            finally { IsDbBusy = false; }
        }

        /// <summary>
        /// Runs SQLite's integrity check through DatabaseHealthService and shows a pass, the first
        /// reported problem, or the exception text.
        /// </summary>
        [RelayCommand]
        private async Task RunIntegrityCheckAsync()
        {
            IsDbBusy          = true;
            BackupStatus      = "Running integrity check...";
            BackupStatusColor = "#718096";
            try
            {
                // SQL Server mode stops here with an amber notice; no check is attempted.
                if (Services.UserSettingsService.Load().DatabaseMode == DatabaseMode.SqlServer)
                {
                    BackupStatus      = "Integrity check is for the local SQLite database only. SQL Server has its own DBCC tools.";
                    BackupStatusColor = "#B45309";
                    return;
                }

                // The connection string is built from freshly loaded settings on each run.
                var ok = await FinanceApp.Services.DatabaseHealthService.CheckIntegrityAsync(
                    Services.UserSettingsService.GetConnectionString(Services.UserSettingsService.Load()));
                if (ok)
                {
                    BackupStatus      = "✓ Integrity check passed — no issues detected.";
                    BackupStatusColor = "#1A7A3C";
                    return;
                }

                // When the check fails the service exposes its findings as text; only the first
                // line is shown, e.g. "row 5 missing\nrow 9 missing" shows "✗ row 5 missing".
                var issues = FinanceApp.Services.DatabaseHealthService.LastIntegrityIssues;
                BackupStatus = string.IsNullOrEmpty(issues)
                    ? "✗ Integrity check reported problems."
                    : "✗ " + issues.Split('\n').FirstOrDefault()?.Trim();
                BackupStatusColor = "#C0392B";
            }
            catch (Exception ex)
            {
                BackupStatus      = "✗ Could not run integrity check: " + ex.Message;
                BackupStatusColor = "#C0392B";
            }
            finally { IsDbBusy = false; }
        }

        /// <summary>
        /// Creates the active folder if needed, then hands its path to the OS shell so the platform
        /// file browser opens it.
        /// </summary>
        [RelayCommand]
        private void OpenBackupFolder()
        {
            var folder = ActiveBackupFolder;
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName        = folder,
                UseShellExecute = true,
            });
        }

        /// <summary>
        /// Rough relative age for a backup row. 90 minutes gives "1h ago", 30 hours gives
        /// "yesterday" and 50 hours gives "2 days ago"; anything under two minutes is "just now".
        /// </summary>
        private static string FormatAge(DateTime dt)
        {
            var age = DateTime.Now - dt;
            if (age.TotalMinutes < 2) return "just now";
            if (age.TotalHours   < 1) return $"{(int)age.TotalMinutes}m ago";
            if (age.TotalHours  < 24) return $"{(int)age.TotalHours}h ago";
            if (age.TotalDays    < 2) return "yesterday";
            return $"{(int)age.TotalDays} days ago";
        }

        /// <summary>
        /// Deletes a backup file and removes its row; a null entry from the view does nothing.
        /// </summary>
        [RelayCommand]
        private async Task DeleteBackup(BackupEntry entry)
        {
            if (entry == null) return;
            try
            {
                // The file is deleted off the UI thread, and the row is removed only after the
                // delete succeeded, so a failure keeps the entry listed.
                await Task.Run(() => File.Delete(entry.FullPath));
                Backups.Remove(entry);
                BackupStatus      = "Deleted " + entry.Name;
                BackupStatusColor = "#718096";
            }
            catch (Exception ex)
            {
                BackupStatus      = "✗ Could not delete: " + ex.Message;
                BackupStatusColor = "#C0392B";
            }
        }

        /// <summary>
        /// Lists the files on a pool thread, then posts the collection rebuild to the UI thread
        /// because the bound ObservableCollection must change there.
        /// </summary>
        private async Task RefreshBackupList()
        {
            await Task.Run(() =>
            {
                var folder = ActiveBackupFolder;
                // The pattern matches any .db name containing the fixed prefix, manual or auto.
                // The ten most recently created are kept; a missing folder yields an empty list.
                var files = Directory.Exists(folder)
                    ? new DirectoryInfo(folder).GetFiles("*Vaultly*.db")
                        .OrderByDescending(f => f.CreationTime)
                        .Take(10)
                        .ToList()
                    : new List<FileInfo>();

                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // Clearing and re-adding inside a single posted action means the view does not
                    // show a half-built list between the two steps.
                    Backups.Clear();
                    foreach (var f in files)
                    {
                        Backups.Add(new BackupEntry
                        {
                            Name         = f.Name,
                            Date         = f.CreationTime.ToString("MMM d, yyyy  h:mm tt"),
                            Age          = FormatAge(f.CreationTime),
                            SizeKb       = $"{f.Length / 1024} KB",
                            FullPath     = f.FullName,
                            IsAutoBackup = f.Name.StartsWith("auto_", StringComparison.OrdinalIgnoreCase),
                        });
                    }
                });
            });
        }

        /// <summary>
        /// Overwrites the live database file with the chosen backup, then starts a new copy of the
        /// app and exits this one.
        /// </summary>
        [RelayCommand]
        private async Task RestoreBackup(BackupEntry entry)
        {
            if (entry == null) return;
            IsDbBusy          = true;
            BackupStatus      = "Restoring... app will restart.";
            BackupStatusColor = "#B45309";
            try
            {
                // File work runs off the UI thread; any exception from it lands in the catch,
                // which reports it and clears the busy flag.
                await Task.Run(() => RestoreFileWithWalCleanup(entry.FullPath, DbFilePath));
                await Task.Delay(500);
                // The relaunch happens only when the running executable's path is known.
                var exe = Environment.ProcessPath;
                if (exe != null)
                {
                    System.Diagnostics.Process.Start(exe);
                    // This process exits right after starting the new one, so the new process
                    // opens the restored file.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                BackupStatus      = "✗ Restore failed: " + ex.Message;
                BackupStatusColor = "#C0392B";
                IsDbBusy          = false;
            }
        }

        /// <summary>
        /// Same restore-and-relaunch sequence as RestoreBackup, but with a file the user picks from
        /// anywhere.
        /// </summary>
        [RelayCommand]
        private async Task RestoreFromFile()
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (mainWindow is null) return;
            var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(mainWindow);
            if (topLevel is null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(
                new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title          = "Select Backup File to Restore",
                    AllowMultiple  = false,
                    FileTypeFilter = s_dbFileType,
                });
            // A cancelled dialog, or anything other than exactly one file, ends the command before
            // any state changes.
            if (files == null || files.Count != 1) return;

            var sourcePath = files[0].Path.LocalPath;
            IsDbBusy          = true;
            BackupStatus      = "Restoring... app will restart.";
            BackupStatusColor = "#B45309";
            try
            {
                await Task.Run(() => RestoreFileWithWalCleanup(sourcePath, DbFilePath));
                await Task.Delay(500);
                var exe = Environment.ProcessPath;
                if (exe != null)
                {
                    System.Diagnostics.Process.Start(exe);
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                BackupStatus      = "✗ Restore failed: " + ex.Message;
                BackupStatusColor = "#C0392B";
                IsDbBusy          = false;
            }
        }

        /// <summary>
        /// Pooled SQLite connections are cleared first so handles to the live file are released.
        /// The -wal and -shm files next to it are removed so SQLite cannot replay the old log onto
        /// the restored file, and the copy then overwrites the destination.
        /// </summary>
        private static void RestoreFileWithWalCleanup(string sourcePath, string destPath)
        {
            // A failure to clear pools is ignored and the restore continues.
            try { SqliteConnection.ClearAllPools(); }
            catch { }
            TryDelete(destPath + "-wal");
            TryDelete(destPath + "-shm");
            File.Copy(sourcePath, destPath, true);
        }

        /// <summary>
        /// Best-effort delete: a missing file is skipped, and any error deleting it is swallowed so
        /// the restore copy still runs.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Copies an existing backup to a location chosen in a save dialog, with the backup's own
        /// name suggested.
        /// </summary>
        [RelayCommand]
        private async Task DownloadBackup(BackupEntry entry)
        {
            if (entry == null) return;
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (mainWindow is null) return;
            var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(mainWindow);
            if (topLevel is null) return;

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(
                new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title             = "Save Backup As",
                    SuggestedFileName = entry.Name,
                    FileTypeChoices   = s_dbFileType,
                });
            // A cancelled save dialog returns null and the command ends with no status change.
            if (file is null) return;

            try
            {
                // Overwrites an existing file at the chosen path; errors show in the status line.
                await Task.Run(() => File.Copy(entry.FullPath, file.Path.LocalPath, true));
                BackupStatus      = "✓ Saved: " + file.Name;
                BackupStatusColor = "#1A7A3C";
            }
            catch (Exception ex)
            {
                BackupStatus      = "✗ Save failed: " + ex.Message;
                BackupStatusColor = "#C0392B";
            }
        }

        /// <summary>
        /// Deletes the settings file, not the database, and relaunches, so the new process starts
        /// without the saved settings file.
        /// </summary>
        [RelayCommand]
        private static void ResetDatabase()
        {
            if (File.Exists(Services.UserSettingsService.SettingsPath))
                File.Delete(Services.UserSettingsService.SettingsPath);
            var exe = Environment.ProcessPath;
            if (exe != null)
            {
                System.Diagnostics.Process.Start(exe);
                Environment.Exit(0);
            }
        }

        // ── Rules & Automation ───────────────────────────────────────────────
        //
        // Lazy-resolved from the DI container. The first read triggers a
        // one-time GetRequiredService; subsequent reads return the cached
        // instance.
        public RulesViewModel RulesVm           => _rulesVm         ??= _services?.GetRequiredService<RulesViewModel>()
                                                  ?? throw new InvalidOperationException("RulesViewModel not available — DI not wired.");
        /// <summary>
        /// Both properties use the same lazy pattern: ??= resolves once and caches. The throw
        /// covers a null _services; GetRequiredService itself throws when the type is not
        /// registered.
        /// </summary>
        public MerchantRulesViewModel MerchantRulesVm => _merchantRulesVm ??= _services?.GetRequiredService<MerchantRulesViewModel>()
                                                  ?? throw new InvalidOperationException("MerchantRulesViewModel not available — DI not wired.");

        // ── Keyboard shortcuts list ──────────────────────────────────────────

        public List<ShortcutItem> AllShortcuts { get; } = new()
        {
            new("Ctrl + 1", "Go to Dashboard"),
            new("Ctrl + 2", "Go to Accounts"),
            new("Ctrl + 3", "Go to Transactions"),
            new("Ctrl + 4", "Go to Budgets"),
            new("Ctrl + 5", "Go to Net Worth"),
            new("Ctrl + 6", "Go to Debt Payoff"),
            new("Ctrl + 7", "Go to Reports"),
            new("Ctrl + 8", "Go to Recurring"),
            new("Ctrl + 9", "Go to Cash Flow"),
            new("Ctrl + 0", "Go to Bill Calendar"),
            new("Ctrl + Shift + G", "Go to Goals"),
            new("Ctrl + Shift + R", "Go to Pridavelnt"),
            new("Ctrl + Shift + A", "Go to Finance Advisor"),
            new("Ctrl + Shift + P", "Go to Finance Planner"),
            new("Ctrl + Shift + B", "Go to Bank Connections"),
            new("Ctrl + ,", "Open Settings"),
            new("Ctrl + K", "Open command palette"),
            new("Ctrl + T", "New transaction"),
            new("F5",       "Sync banks now"),
            new("Ctrl + ←  /  →", "Navigate months"),
            new("Ctrl + E", "Export transactions CSV"),
            new("Escape",   "Close dialog / overlay"),
        };

        /// <summary>
        /// Case-insensitive substring match on keys or description. A blank filter returns all 22
        /// entries; "ctrl + shift" matches the five Ctrl + Shift shortcuts.
        /// </summary>
        public IEnumerable<ShortcutItem> FilteredShortcuts =>
            string.IsNullOrWhiteSpace(ShortcutFilter)
                ? AllShortcuts
                : AllShortcuts.Where(s =>
                    s.Keys.Contains(ShortcutFilter, StringComparison.OrdinalIgnoreCase) ||
                    s.Description.Contains(ShortcutFilter, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Hands the given string to the OS shell; any error from launching is swallowed and
        /// nothing is shown.
        /// </summary>
        [RelayCommand]
        private static void OpenUrl(string? url)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url!) { UseShellExecute = true }); }
            catch { }
        }

        // ── Users & Permissions ──────────────────────────────────────────────
        public UserManagementViewModel Users { get; }

        // ── categories ───────────────────────────────────────────────────────

        public ObservableCollection<CategoryRowItem> Categories   { get; } = new();
        /// <summary>
        /// Index 0 is the "(None — top level)" entry with a null Id; the rest are top-level
        /// categories except "Uncategorized". Both add and edit pickers index into it.
        /// </summary>
        public ObservableCollection<ParentOption>    ParentOptions { get; } = new();

        /// <summary>
        /// Fixed swatches for the category colour pickers; the values are passed to PickColor and
        /// PickRowColor as they are.
        /// </summary>
        public List<string> ColorPresets { get; } = new()
        {
            "#0078D4",  // blue
            "#107C10",  // green
            "#C42B1C",  // red
            "#FF8C00",  // orange
            "#881798",  // purple
            "#00B7C3",  // teal
            "#7A7574",  // warm gray
            "#486860",  // sage
            "#D13438",  // deep red
            "#8764B8",  // lavender
            "#E74856",  // coral
            "#038387",  // dark teal
            "#69797E",  // slate
            "#515C6B",  // dark slate
            "#567C73",  // forest
        };

        /// <summary>
        /// Rebuilds ParentOptions and the flat Categories list. Each top-level row is followed by
        /// its children in name order, and leftover children are listed last.
        /// </summary>
        [RelayCommand]
        public async Task LoadCategoriesAsync()
        {
            IsLoading = true;
            var all = await _db.Categories.OrderBy(c => c.Name).ToListAsync();
            // Lookup by Id, used only to find a parent name for the leftover rows below.
            var byId = all.ToDictionary(c => c.Id);

            ParentOptions.Clear();
            ParentOptions.Add(new ParentOption(null, "(None — top level)"));
            // Only top-level categories can be chosen as parents, which keeps the nesting one
            // level deep when it is edited here.
            foreach (var c in all.Where(c => !c.ParentCategoryId.HasValue && c.Name != "Uncategorized").OrderBy(c => c.Name))
                ParentOptions.Add(new ParentOption(c.Id, c.Name));

            Categories.Clear();
            // Top-level rows are sorted by name; their children come from byParent, also sorted by
            // name within each group.
            var topLevel = all.Where(c => !c.ParentCategoryId.HasValue).OrderBy(c => c.Name).ToList();
            var byParent = all.Where(c =>  c.ParentCategoryId.HasValue)
                              .GroupBy(c => c.ParentCategoryId!.Value)
                              .ToDictionary(g => g.Key, g => g.OrderBy(c => c.Name).ToList());

            foreach (var cat in topLevel)
            {
                // Top-level rows get no parent name; the child rows below get the parent's name.
                var parentRow = new CategoryRowItem(cat, null!, ParentOptions);
                Categories.Add(parentRow);

                if (byParent.TryGetValue(cat.Id, out var children))
                {
                    // Only parents with at least one child become expandable, with ChildCount set
                    // for the row's badge.
                    parentRow.IsExpandable = true;
                    parentRow.ChildCount   = children.Count;
                    foreach (var child in children)
                    {
                        var childRow = new CategoryRowItem(child, cat.Name, ParentOptions);
                        // The child keeps a reference to its parent row, which ToggleCategoryGroup
                        // uses to find the rows it must re-show or hide.
                        childRow.ParentRow = parentRow;
                        Categories.Add(childRow);
                    }
                }
            }

            // Any orphan children whose parent is missing — show at bottom
            foreach (var orphan in all.Where(c => c.ParentCategoryId.HasValue &&
                                                   !topLevel.Any(p => p.Id == c.ParentCategoryId)))
                Categories.Add(new CategoryRowItem(orphan,
                    byId.TryGetValue(orphan.ParentCategoryId!.Value, out var p) ? p.Name : "?", ParentOptions));

            // Lowered only after the whole rebuild; an exception from the query leaves it raised.
            IsLoading = false;
        }

        /// <summary>
        /// Flips one group open or closed and asks each of its child rows to re-evaluate its
        /// visibility.
        /// </summary>
        [RelayCommand]
        private void ToggleCategoryGroup(CategoryRowItem row)
        {
            // Rows without children, or a null row from the view, are ignored.
            if (row is null || !row.IsExpandable) return;
            row.IsExpanded = !row.IsExpanded;
            // Re-evaluate visibility on every child of this group.
            foreach (var child in Categories)
                if (child.ParentRow is not null && ReferenceEquals(child.ParentRow, row))
                    child.NotifyVisibilityChanged();
        }

        /// <summary>
        /// Validates the new name, rejects duplicates, inserts the category under the selected
        /// parent and reloads the list.
        /// </summary>
        [RelayCommand]
        private async Task AddCategoryAsync()
        {
            CategoryError = string.Empty;
            var name = NewCategoryName.Trim();
            // Whitespace-only names are rejected before any database query.
            if (string.IsNullOrWhiteSpace(name)) { CategoryError = "Name is required."; return; }

            // Case-insensitive duplicate check (e.g. "Groceries" vs "groceries")
            var nameLower = name.ToLowerInvariant();
            // Both sides are lowered, so "Groceries" and "groceries" count as the same; the
            // comparison runs in the database query.
            if (await _db.Categories.AnyAsync(c => c.Name.ToLower() == nameLower))
            { CategoryError = $"'{name}' already exists."; return; }

            // Index 0, or an index past the end after a reload, both give a null parent, i.e. a
            // top-level category.
            int? parentId = NewParentIndex > 0 && NewParentIndex < ParentOptions.Count
                ? ParentOptions[NewParentIndex].Id : null;

            _db.Categories.Add(new Category { Name = name, Color = NewCategoryColor, ParentCategoryId = parentId });
            await _db.SaveChangesAsync();
            // The inputs are reset before the reload; the chosen colour is kept for the next add.
            NewCategoryName = string.Empty; NewParentIndex = 0;
            await LoadCategoriesAsync();
        }

        /// <summary>
        /// Validates the row's edit fields, writes them onto the tracked entity, saves, and reloads
        /// the list.
        /// </summary>
        [RelayCommand]
        private async Task SaveCategoryAsync(CategoryRowItem row)
        {
            if (row is null) return;
            CategoryError = string.Empty;
            var newName = row.EditName.Trim();
            if (string.IsNullOrWhiteSpace(newName)) { CategoryError = "Name cannot be empty."; return; }
            // Case-insensitive duplicate check — exclude the category being edited
            var newNameLower = newName.ToLowerInvariant();
            // The row's own Id is excluded, so saving a category under its current name, or a case
            // change of it, is allowed.
            if (await _db.Categories.AnyAsync(c => c.Id != row.Category.Id && c.Name.ToLower() == newNameLower))
            { CategoryError = $"'{newName}' already exists."; return; }

            // An out-of-range edit index is treated as top level, the same as index 0.
            int? newParent = row.EditParentIndex > 0 && row.EditParentIndex < row.ParentOptions.Count
                ? row.ParentOptions[row.EditParentIndex].Id : null;
            // Choosing itself as parent is refused. Parent options hold only top-level categories,
            // so a chosen parent is itself a root.
            if (newParent == row.Category.Id)
            { CategoryError = "A category cannot be its own parent."; return; }

            // The entity is tracked by _db, so changing its properties is enough for
            // SaveChangesAsync to write them.
            row.Category.Name              = newName;
            row.Category.Color             = row.SelectedColor;
            row.Category.ParentCategoryId  = newParent;
            await _db.SaveChangesAsync();
            row.IsEditing = false;
            // The full reload rebuilds every row, which also drops any other edit state.
            await LoadCategoriesAsync();
        }

        /// <summary>
        /// Deletes a category unless transactions still use it; its children become top-level.
        /// </summary>
        [RelayCommand]
        private async Task DeleteCategoryAsync(CategoryRowItem row)
        {
            if (row is null) return;
            CategoryError = string.Empty;
            // Only transactions that point directly at this category block the delete; children
            // are checked neither here nor below.
            if (await _db.Transactions.AnyAsync(t => t.CategoryId == row.Category.Id))
            { CategoryError = $"Cannot delete '{row.Name}' — it is assigned to transactions. Reassign them first."; return; }
            // Detach children
            foreach (var child in await _db.Categories.Where(c => c.ParentCategoryId == row.Category.Id).ToListAsync())
                child.ParentCategoryId = null;
            // Child parent links are cleared and the row removed in one SaveChangesAsync, so both
            // are saved together.
            _db.Categories.Remove(row.Category);
            await _db.SaveChangesAsync();
            await LoadCategoriesAsync();
        }

        /// <summary>
        /// Opens inline editing on one row, closing any other row that was being edited, and fills
        /// the edit fields from the stored category.
        /// </summary>
        [RelayCommand]
        private void StartEdit(CategoryRowItem row)
        {
            if (row is null) return;
            foreach (var r in Categories) r.IsEditing = false;
            row.EditName        = row.Category.Name;
            // A category with no stored colour starts editing in the neutral grey.
            row.SelectedColor   = row.Category.Color ?? "#9E9E9E";
            if (row.Category.ParentCategoryId.HasValue)
            {
                // A parent that is not in the options list, such as "Uncategorized" or a child
                // category, gives -1 and falls back to index 0, so saving would move the category
                // to top level.
                var found = row.ParentOptions.FirstOrDefault(p => p.Id == row.Category.ParentCategoryId);
                int idx   = found != null ? row.ParentOptions.IndexOf(found) : -1;
                row.EditParentIndex = idx >= 0 ? idx : 0;
            }
            else row.EditParentIndex = 0;
            row.IsEditing = true;
        }

        /// <summary>
        /// Only closes the editor; the edited values stay on the row until the next StartEdit
        /// overwrites them.
        /// </summary>
        [RelayCommand]
        private static void CancelEdit(CategoryRowItem row)
        {
            if (row is not null) row.IsEditing = false;
        }

        // Click handlers for the color swatches inside the Add Category and
        // inline Edit rows.
        [RelayCommand]
        private void PickColor(object? param)
        {
            // Non-string parameters are ignored and the current colour stays.
            if (param is string c) NewCategoryColor = c;
        }

        [RelayCommand]
        private void PickRowColor(object? param)
        {
            // The parameter is "id|colour", e.g. "12|#107C10" sets the edit colour of category 12.
            // Other shapes, such as three parts or a non-numeric id, are ignored.
            if (param is not string key) return;
            var parts = key.Split('|');
            if (parts.Length != 2) return;
            if (!int.TryParse(parts[0], out var id)) return;
            var row = Categories.FirstOrDefault(r => r.Category.Id == id);
            if (row is not null) row.SelectedColor = parts[1];
        }

        // ── misc ─────────────────────────────────────────────────────────────

        [RelayCommand]
        private async Task PickWatchFolderAsync()
        {
            // Picks a statement folder for the watcher; the chosen path is saved through
            // OnWatchFolderPathChanged.
            var options = new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title         = "Select folder to watch for statement files",
                AllowMultiple = false,
            };

            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // No main window means no picker; the command returns quietly.
            if (mainWindow is null) return;

            var folders = await mainWindow.StorageProvider.OpenFolderPickerAsync(options);

            // Cancelling returns no folders, leaving the current path and status untouched.
            if (folders.Count > 0)
            {
                WatchFolderPath   = folders[0].Path.LocalPath;
                WatchFolderStatus = string.Empty;
            }
        }

        [RelayCommand]
        private void ClearWatchFolder()
        {
            // Setting the path to empty runs OnWatchFolderPathChanged, which saves it but leaves
            // the watcher override alone for an empty value, hence the explicit reset below.
            WatchFolderPath   = string.Empty;
            WatchFolderStatus = string.Empty;
            var s = Services.UserSettingsService.Load();
            s.WatchFolder = string.Empty;
            Services.UserSettingsService.Save(s);
            // Clear the runtime override so it no longer points at the folder
            // we just cleared. ActiveWatchPath then re-resolves to the
            // Downloads fallback for display.
            FinanceApp.Services.FolderWatcherService.OverrideWatchFolder = null;
            OnPropertyChanged(nameof(ActiveWatchPath));
        }

        // ── File Import ──────────────────────────────────────────────────────

        partial void OnAutoImportEnabledChanged(bool value)
        {
            // Saves the toggle, then points the watcher at the chosen folder, or clears the
            // override when disabled or with no folder chosen.
            var s = Services.UserSettingsService.Load();
            s.AutoImportEnabled = value;
            Services.UserSettingsService.Save(s);
            FinanceApp.Services.FolderWatcherService.OverrideWatchFolder = value && !string.IsNullOrEmpty(WatchFolderPath)
                ? WatchFolderPath : null;
            // The watcher starts or stops with the toggle, not only with the next main window.
            var watcher = _services.GetRequiredService<FinanceApp.Services.FolderWatcherService>();
            // Start and stop are fire-and-forget; their tasks are discarded, so failures are not
            // reported here.
            _ = value ? watcher.StartAsync(CancellationToken.None) : watcher.StopAsync(CancellationToken.None);
            OnPropertyChanged(nameof(ActiveWatchPath));
        }

        partial void OnWatchFolderPathChanged(string value)
        {
            var s = Services.UserSettingsService.Load();
            s.WatchFolder = value;
            Services.UserSettingsService.Save(s);
            if (!string.IsNullOrEmpty(value))
                FinanceApp.Services.FolderWatcherService.OverrideWatchFolder = value;
            OnPropertyChanged(nameof(ActiveWatchPath));
        }

        /// <summary>
        /// The misc toggles share one save that writes all three values at once.
        /// </summary>
        partial void OnRememberWindowSizeChanged(bool value)     => SaveMiscSettings();
        partial void OnAutoCategorizeOnImportChanged(bool value)
        {
            SaveMiscSettings();
            // The static flag lets the running watcher categorise new imports without a restart.
            FinanceApp.Services.FolderWatcherService.CategorizeOnImport = value;
        }
        partial void OnShowImportedBadgeChanged(bool value)       => SaveMiscSettings();

        /// <summary>
        /// The folder the watcher is expected to use. A chosen folder shows only if it exists;
        /// otherwise this falls back to the user's Downloads folder, or a "not found" message when
        /// that is missing too.
        /// </summary>
        public string ActiveWatchPath
        {
            get
            {
                if (!AutoImportEnabled) return "Watcher is disabled";

                if (!string.IsNullOrEmpty(WatchFolderPath) &&
                    System.IO.Directory.Exists(WatchFolderPath))
                    return WatchFolderPath;

                var downloads = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

                return System.IO.Directory.Exists(downloads)
                    ? downloads
                    : "Downloads folder not found";
            }
        }

        // ── Auto-Backup ──────────────────────────────────────────────────────

        public ObservableCollection<string> AutoBackupIntervalOptions { get; } = new() { "Daily", "Weekly", "Monthly" };

        /// <summary>
        /// Enabling, interval and on-exit changes all persist through the same method.
        /// </summary>
        partial void OnIsAutoBackupEnabledChanged(bool value)      => SaveAutoBackupSettings();
        partial void OnAutoBackupIntervalIndexChanged(int value)   => SaveAutoBackupSettings();
        /// <summary>
        /// Runs twice when out of range: setting 0 first writes 1 and returns, then the nested call
        /// with 1 saves, so one save happens with the clamped value.
        /// </summary>
        partial void OnAutoBackupKeepCountChanged(int value)
        {
            // Clamp to sensible range — keep at least 1 backup, cap at 90.
            var clamped = Math.Clamp(value, 1, 90);
            if (clamped != value) { AutoBackupKeepCount = clamped; return; }
            SaveAutoBackupSettings();
        }
        partial void OnAutoBackupOnExitChanged(bool value)         => SaveAutoBackupSettings();

        // Maps the combo-box index to the persisted interval in days.
        private static int IndexToIntervalDays(int idx) => idx switch
        {
            0 => 1,
            1 => 7,
            2 => 30,
            _ => 1,
        };

        // Maps a saved interval-days value back to the combo-box index.
        // Used on VM load so the combo reflects what's actually persisted.
        private static int IntervalDaysToIndex(int days) =>
            days <= 1 ? 0 :
            days <= 7 ? 1 : 2;

        /// <summary>
        /// Writes the four auto-backup fields to disk and into the in-memory settings; skipped
        /// while the load flag is set.
        /// </summary>
        private void SaveAutoBackupSettings()
        {
            if (_suppressAutoBackupSave) return;
            var s = Services.UserSettingsService.Load();
            s.AutoBackupEnabled      = IsAutoBackupEnabled;
            // The picker index is turned back into days, e.g. Weekly (1) is stored as 7.
            s.AutoBackupIntervalDays = IndexToIntervalDays(AutoBackupIntervalIndex);
            s.AutoBackupKeepCount    = AutoBackupKeepCount;
            s.AutoBackupOnExit       = AutoBackupOnExit;
            Services.UserSettingsService.Save(s);
            // Mirror into in-memory settings so the next backup tick / exit hook
            // sees the change without needing a restart.
            if (Program.UserSettings is not null)
            {
                // Only the auto-backup fields are copied; other in-memory settings are left as
                // they were.
                Program.UserSettings.AutoBackupEnabled      = s.AutoBackupEnabled;
                Program.UserSettings.AutoBackupIntervalDays = s.AutoBackupIntervalDays;
                Program.UserSettings.AutoBackupKeepCount    = s.AutoBackupKeepCount;
                Program.UserSettings.AutoBackupOnExit       = s.AutoBackupOnExit;
            }
        }

        // Computes the relative "last auto-backup" string from the newest
        // auto_*.db file in the active backup folder.
        private void RefreshLastAutoBackupDisplay()
        {
            // Ages here come from LastWriteTime, while the backup list uses CreationTime. Three
            // days shows "3 days ago"; ten days shows the month, day and year; any file system
            // error shows "Unknown".
            try
            {
                var folder = ActiveBackupFolder;
                if (!System.IO.Directory.Exists(folder)) { LastAutoBackupDisplay = "Never"; return; }

                // Only files starting with "auto_" count, so manual backups do not change this
                // text.
                var newest = new System.IO.DirectoryInfo(folder)
                    .GetFiles("auto_*.db")
                    .OrderByDescending(f => f.LastWriteTime)
                    .FirstOrDefault();

                if (newest is null) { LastAutoBackupDisplay = "Never"; return; }

                var age = DateTime.Now - newest.LastWriteTime;
                LastAutoBackupDisplay =
                    age.TotalMinutes < 2      ? "Just now" :
                    age.TotalHours   < 1      ? $"{(int)age.TotalMinutes} min ago" :
                    age.TotalHours   < 24     ? $"{(int)age.TotalHours} hr ago" :
                    age.TotalDays    < 2      ? "Yesterday" :
                    age.TotalDays    < 7      ? $"{(int)age.TotalDays} days ago" :
                    newest.LastWriteTime.ToString("MMM d, yyyy");
            }
            catch
            {
                LastAutoBackupDisplay = "Unknown";
            }
        }

        /// <summary>
        /// Loads, updates three fields and saves, then copies the badge flag into the in-memory
        /// settings.
        /// </summary>
        private void SaveMiscSettings()
        {
            var s = Services.UserSettingsService.Load();
            // The window-size and categorise flags are written to disk only; other code reads them
            // from there or from the static watcher flag.
            s.RememberWindow          = RememberWindowSize;
            s.AutoCategorizeOnImport  = AutoCategorizeOnImport;
            s.ShowImportedBadge       = ShowImportedBadge;
            Services.UserSettingsService.Save(s);
            // Mirrored into Program.UserSettings so the transaction rows follow it without a restart.
            Program.UserSettings.ShowImportedBadge = ShowImportedBadge;
        }

        // ── API keys ─────────────────────────────────────────────────────────

        public string ApiKeyMasked
        {
            // Keys longer than 12 characters show the first 8 and last 4 around a fixed run of
            // dots; shorter keys become one dot per character, e.g. 10 characters give 10 dots.
            get
            {
                if (string.IsNullOrEmpty(OpenAiApiKey)) return "(no key saved)";
                if (OpenAiApiKey.Length > 12)
                    return OpenAiApiKey[..8] + "  ••••••••••••••••••••••••••••••••  " + OpenAiApiKey[^4..];
                return new string('●', OpenAiApiKey.Length);
            }
        }

        /// <summary>
        /// Toggles between the plain and masked display of the OpenAI key.
        /// </summary>
        [RelayCommand]
        private void ToggleShowApiKey() => ShowApiKey = !ShowApiKey;

        /// <summary>
        /// The trimmed key is saved and mirrored in memory; the bound property keeps any
        /// surrounding spaces the user typed.
        /// </summary>
        [RelayCommand]
        private void SaveApiKeys()
        {
            var s = Services.UserSettingsService.Load();
            s.AIApiKey = OpenAiApiKey.Trim();
            Services.UserSettingsService.Save(s);
            Program.UserSettings.AIApiKey = s.AIApiKey;
            // ApiKeyMasked is raised only here, so the masked text follows the saved key rather
            // than every keystroke.
            OnPropertyChanged(nameof(ApiKeyMasked));
            ApiKeyStatus      = "Saved ✓";
            ApiKeyStatusColor = "#1A7A3C";
        }

        /// <summary>
        /// Sends a five-token chat request with the key currently typed, saved or not, and reports
        /// success, the service's own error message, or a network failure.
        /// </summary>
        [RelayCommand]
        private async Task TestApiKeyAsync()
        {
            if (string.IsNullOrWhiteSpace(OpenAiApiKey))
            {
                ApiKeyStatus      = "Enter an API key first.";
                ApiKeyStatusColor = "#C0392B";
                return;
            }

            IsTesting         = true;
            ApiKeyStatus      = "Testing...";
            ApiKeyStatusColor = "#718096";

            try
            {
                // A new client per test, disposed when the method ends.
                using var http = new System.Net.Http.HttpClient();
                using var req  = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post,
                    FinanceApp.Services.AiProviderHelper.OpenAiUrl);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", OpenAiApiKey.Trim());
                req.Content = new System.Net.Http.StringContent(
                    "{\"model\":\"gpt-4o-mini\",\"max_tokens\":5,\"messages\":[{\"role\":\"user\",\"content\":\"hi\"}]}",
                    System.Text.Encoding.UTF8, "application/json");

                // Any status outside 2xx takes the error branch; 2xx counts as a working key.
                var resp = await http.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    ApiKeyStatus      = "Connection successful ✓";
                    ApiKeyStatusColor = "#1A7A3C";
                }
                else
                {
                    // Parse OpenAI's error envelope so a 401 / 429 / etc. shows
                    // its actual reason rather than just the bare status code.
                    // OpenAI's body shape:
                    //   { "error": { "message": "Incorrect API key provided: ...",
                    //                "type": "invalid_request_error",
                    //                "code": "invalid_api_key" }, ... }
                    var bodyJson = await resp.Content.ReadAsStringAsync();
                    // An empty hint falls back to the bare status code with a generic prompt.
                    var hint = ExtractOpenAiErrorHint(bodyJson);
                    ApiKeyStatus = string.IsNullOrEmpty(hint)
                        ? $"Error {(int)resp.StatusCode} — check your key."
                        : $"Error {(int)resp.StatusCode}: {hint}";
                    ApiKeyStatusColor = "#C0392B";
                }
            }
            catch
            {
                // Exceptions from sending or reading the response end here; JSON errors never
                // reach this point because the hint helpers catch their own.
                ApiKeyStatus      = "Network error — check your connection.";
                ApiKeyStatusColor = "#C0392B";
            }
            finally { IsTesting = false; }
        }

        /// <summary>
        /// Returns error.message from a JSON error body, or "" for an empty body, a non-JSON body,
        /// or a JSON shape without that field.
        /// </summary>
        private static string ExtractOpenAiErrorHint(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "";
            try
            {
                // A root that is not an object makes TryGetProperty throw, which the catch below
                // turns into an empty hint.
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err) &&
                    err.TryGetProperty("message", out var msg))
                    return msg.GetString() ?? "";
            }
            catch { /* non-JSON body — fall through to empty hint */ }
            return "";
        }

        // ── AI provider ──────────────────────────────────────────────────────

        partial void OnSelectedProviderChanged(string value)
        {
            // Both selection flags are raised, then the choice is saved and mirrored into the
            // in-memory settings.
            OnPropertyChanged(nameof(IsOpenAiSelected));
            OnPropertyChanged(nameof(IsClaudeSelected));
            var s = Services.UserSettingsService.Load();
            s.AiProvider = value;
            Services.UserSettingsService.Save(s);
            // The in-memory copy lets the AI calls elsewhere switch provider without a restart.
            Program.UserSettings.AiProvider = value;
        }

        /// <summary>
        /// The view passes "openai" or "claude"; any other string is saved as it is and selects
        /// neither.
        /// </summary>
        [RelayCommand]
        private void SelectProvider(string provider) => SelectedProvider = provider;

        /// <summary>
        /// These two flags drive which provider card is highlighted; both are false for an
        /// unrecognised value.
        /// </summary>
        public bool IsOpenAiSelected => SelectedProvider == "openai";
        public bool IsClaudeSelected => SelectedProvider == "claude";

        // ── Claude API key ───────────────────────────────────────────────────

        [RelayCommand]
        private void ToggleShowClaudeKey() => ShowClaudeKey = !ShowClaudeKey;

        /// <summary>
        /// Trims and saves the Claude key, mirrors it in memory and confirms in the Claude status
        /// line.
        /// </summary>
        [RelayCommand]
        private void SaveClaudeKey()
        {
            var s = Services.UserSettingsService.Load();
            s.ClaudeApiKey = ClaudeApiKey.Trim();
            Services.UserSettingsService.Save(s);
            Program.UserSettings.ClaudeApiKey = s.ClaudeApiKey;
            ClaudeKeyStatus      = "✓ Claude API key saved";
            ClaudeKeyStatusColor = "#1A7A3C";
        }

        /// <summary>
        /// Same shape as TestApiKeyAsync: one tiny request with the key currently typed, reporting
        /// success, the service's error message, or a network failure.
        /// </summary>
        [RelayCommand]
        private async Task TestClaudeKey()
        {
            if (string.IsNullOrWhiteSpace(ClaudeApiKey))
            {
                ClaudeKeyStatus      = "✗ No API key set";
                ClaudeKeyStatusColor = "#C0392B";
                return;
            }

            IsTesting            = true;
            ClaudeKeyStatus      = "Testing...";
            ClaudeKeyStatusColor = "#718096";

            try
            {
                using var http = new System.Net.Http.HttpClient();
                using var req  = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post,
                    FinanceApp.Services.AiProviderHelper.AnthropicUrl);
                // The key goes in the x-api-key header, not Authorization, and the API version
                // header is required by that endpoint.
                req.Headers.Add("x-api-key",         ClaudeApiKey.Trim());
                req.Headers.Add("anthropic-version",  "2023-06-01");
                req.Content = new System.Net.Http.StringContent(
                    "{\"model\":\"claude-haiku-4-5\",\"max_tokens\":5," +
                    "\"messages\":[{\"role\":\"user\",\"content\":\"hi\"}]}",
                    System.Text.Encoding.UTF8, "application/json");

                var resp = await http.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    ClaudeKeyStatus      = "✓ Connection successful";
                    ClaudeKeyStatusColor = "#1A7A3C";
                }
                else
                {
                    // Mirror the OpenAI path: surface Anthropic's error.message
                    // (e.g. "invalid x-api-key", "credit balance is too low")
                    // so the user sees the actual reason instead of just a
                    // status code.
                    var bodyJson = await resp.Content.ReadAsStringAsync();
                    // The error body has the same error.message shape, so the same parsing
                    // applies.
                    var hint = ExtractAnthropicErrorHint(bodyJson);
                    ClaudeKeyStatus = string.IsNullOrEmpty(hint)
                        ? $"Error {(int)resp.StatusCode} — check your key."
                        : $"Error {(int)resp.StatusCode}: {hint}";
                    ClaudeKeyStatusColor = "#C0392B";
                }
            }
            catch
            {
                ClaudeKeyStatus      = "Network error — check your connection.";
                ClaudeKeyStatusColor = "#C0392B";
            }
            finally { IsTesting = false; }
        }

        /// <summary>
        /// Same parsing as ExtractOpenAiErrorHint; returns "" when no message can be read.
        /// </summary>
        private static string ExtractAnthropicErrorHint(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "";
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err) &&
                    err.TryGetProperty("message", out var msg))
                    return msg.GetString() ?? "";
            }
            catch { /* non-JSON body — fall through to empty hint */ }
            return "";
        }

        // ── App mode ─────────────────────────────────────────────────────────
        public static event System.Action? AppModeChanged;

        /// <summary>
        /// The layout binds to these two flags; a mode string other than the two names makes both
        /// false.
        /// </summary>
        public bool IsPersonalOnly       => AppMode == "Personal";
        public bool IsPersonalAndBusiness => AppMode == "PersonalAndBusiness";

        /// <summary>
        /// Raises both flags, saves the mode, then fires the static event so listeners that hold no
        /// reference to this instance can react.
        /// </summary>
        partial void OnAppModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsPersonalOnly));
            OnPropertyChanged(nameof(IsPersonalAndBusiness));
            var s = Services.UserSettingsService.Load();
            s.AppMode = value;
            Services.UserSettingsService.Save(s);
            AppModeChanged?.Invoke();
        }

        /// <summary>
        /// The view passes the mode name; it is stored as given.
        /// </summary>
        [RelayCommand]
        private void SetAppMode(string mode) => AppMode = mode;
        /// <summary>
        /// Sets the sidebar section; OnActiveSectionChanged then raises the Show flags.
        /// </summary>
        [RelayCommand]
        private void NavigateTo(string section) => ActiveSection = section;
        /// <summary>
        /// Re-validates the license, copies the result into Program.LicenseInfo, refreshes the
        /// license card, and clears the result line after 3.5 s.
        /// </summary>
        [RelayCommand]
        private async Task RefreshLicenseAsync()
        {
            // With no license gate or an action already running, the command returns without
            // touching the status line.
            if (Program.LicenseGate == null) return;
            if (IsLicenseManagementBusy) return;
            IsLicenseManagementBusy       = true;
            LicenseManagementStatus       = string.Empty;
            LicenseManagementStatusIsError = false;
            try
            {
                // Program.LicenseInfo is what every license property reads, so it must be replaced
                // before RebindLicenseProperties raises them.
                await Program.LicenseGate.EnsureValidAsync();
                Program.LicenseInfo = Program.LicenseGate.Current;
                RebindLicenseProperties();
                LicenseManagementStatus       = "Refreshed.";
                LicenseManagementStatusIsError = false;
            }
            catch (Exception ex)
            {
                // Failures are written to the crash log and shown as a generic connection message.
                Program.LogCrash($"SettingsViewModel.RefreshLicenseAsync threw:\n{ex}");
                LicenseManagementStatus       = "Couldn't refresh — check your connection and try again.";
                LicenseManagementStatusIsError = true;
            }
            finally
            {
                IsLicenseManagementBusy = false;
            }

            // Auto-clear the message after 3.5s so the UI doesn't
            // permanently leave behind a "Refreshed." line.
            var snapshot = LicenseManagementStatus;
            // After the delay the line is cleared only if it still shows this run's text, so a
            // newer message from another action is kept.
            await System.Threading.Tasks.Task.Delay(3500);
            if (LicenseManagementStatus == snapshot)
                LicenseManagementStatus = string.Empty;
        }

        /// <summary>
        /// Re-notify every computed property on this VM that wraps
        /// Program.LicenseInfo so the Profile section's license card updates
        /// in place after a Refresh / Deactivate that rebinds the
        /// underlying snapshot.
        /// </summary>
        private void RebindLicenseProperties()
        {
            // Raises every computed license property the card binds to; EnterLicenseKey raises the
            // same set directly.
            OnPropertyChanged(nameof(LicenseStatusLabel));
            OnPropertyChanged(nameof(LicenseStatusBg));
            OnPropertyChanged(nameof(LicenseStatusFg));
            OnPropertyChanged(nameof(LicenseHeadline));
            OnPropertyChanged(nameof(LicenseDetails));
            OnPropertyChanged(nameof(ShowActivateButton));
            OnPropertyChanged(nameof(ActivateButtonText));
            OnPropertyChanged(nameof(ShowLicenseManagementButtons));
        }

        /// <summary>
        /// Shows the confirm strip; it does nothing while another license action is running.
        /// </summary>
        [RelayCommand]
        private void BeginDeactivate()
        {
            if (IsLicenseManagementBusy) return;
            LicenseManagementStatus   = string.Empty;
            IsDeactivateConfirmVisible = true;
        }

        /// <summary>
        /// Hides the confirm strip without changing any license state.
        /// </summary>
        [RelayCommand]
        private void CancelDeactivate()
        {
            IsDeactivateConfirmVisible = false;
        }

        /// <summary>
        /// Deactivates this machine, refreshes the license snapshot whatever the outcome, and shows
        /// success, a partial result or an error.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmDeactivateAsync()
        {
            if (Program.LicenseGate == null) return;
            if (IsLicenseManagementBusy) return;
            IsLicenseManagementBusy        = true;
            // The confirm strip hides as the request starts, and the busy flag keeps the action
            // row hidden until it ends.
            IsDeactivateConfirmVisible     = false;
            LicenseManagementStatus        = string.Empty;
            LicenseManagementStatusIsError = false;
            try
            {
                var ok = await Program.LicenseGate.DeactivateThisMachineAsync();
                // The snapshot is refreshed before the result is checked, so the card reflects the
                // local state even when the server did not confirm.
                Program.LicenseInfo = Program.LicenseGate.Current;
                RebindLicenseProperties();
                if (ok)
                {
                    LicenseManagementStatus = "Machine deactivated. You can now use this license on another computer.";
                    LicenseManagementStatusIsError = false;
                }
                else
                {
                    LicenseManagementStatus = "Local install deactivated, but the server didn't confirm. Your seat may still be marked active — contact support if reactivation fails.";
                    LicenseManagementStatusIsError = true;
                }
            }
            catch (Exception ex)
            {
                Program.LogCrash($"SettingsViewModel.ConfirmDeactivateAsync threw:\n{ex}");
                // Even after an exception the snapshot is re-read, so the card matches whatever
                // the gate now holds.
                if (Program.LicenseGate != null)
                    Program.LicenseInfo = Program.LicenseGate.Current;
                RebindLicenseProperties();
                LicenseManagementStatus = "Deactivate failed: " + ex.Message;
                LicenseManagementStatusIsError = true;
            }
            finally
            {
                IsLicenseManagementBusy = false;
            }

            // Only success messages clear themselves, after 5 s; errors stay until the next action
            // replaces them.
            if (!LicenseManagementStatusIsError)
            {
                var snapshot = LicenseManagementStatus;
                await System.Threading.Tasks.Task.Delay(5000);
                if (LicenseManagementStatus == snapshot)
                    LicenseManagementStatus = string.Empty;
            }
        }

        // ── Software-update probe (manual) ───────────────────────────────────
        // Invoked by the user from Profile → License. Deliberately tells the
        // user *something* in every branch — success with version, payload
        // failure, hard error — so the button never feels like it did nothing.
        [RelayCommand]
        private async System.Threading.Tasks.Task CheckForUpdatesNowAsync()
        {
            // A second click while a check is running does nothing.
            if (IsUpdateCheckBusy) return;
            IsUpdateCheckBusy     = true;
            UpdateCheckStatus     = string.Empty;
            UpdateCheckStatusIsError = false;
            // The old download link is cleared before the check, so a failed check shows no
            // leftover button.
            UpdateCheckDownloadUrl   = string.Empty;
            try
            {
                // A new checker is created per click.
                var checker = new FinanceApp.Services.Updates.UpdateChecker();
                var info    = await checker.GetLatestAsync();
                var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                            ?? new Version(0, 0, 0, 0);
                var currentLabel = $"{current.Major}.{current.Minor}.{current.Build}";
                // A null result or a blank version is reported as the server being unreachable.
                if (info is null || string.IsNullOrWhiteSpace(info.LatestVersion))
                {
                    UpdateCheckStatus        = "Couldn't reach the update server. Check your connection and try again.";
                    UpdateCheckStatusIsError = true;
                }
                else if (info.IsNewerThan(current))
                {
                    // The download URL is set only in this branch; a missing URL leaves the button
                    // hidden.
                    UpdateCheckStatus =
                        $"Update available: version {info.LatestVersion} (you have {currentLabel}).";
                    UpdateCheckStatusIsError = false;
                    UpdateCheckDownloadUrl   = info.DownloadUrl ?? string.Empty;
                }
                else
                {
                    // Any reported version that is not newer, including an older one, gives the
                    // "latest version" message.
                    UpdateCheckStatus = "You're running the latest version (" + currentLabel + ").";
                    UpdateCheckStatusIsError = false;
                }
            }
            catch (Exception ex)
            {
                Program.LogCrash($"SettingsViewModel.CheckForUpdatesNowAsync threw:\n{ex}");
                UpdateCheckStatus        = "Couldn't check for updates right now. Please try again later.";
                UpdateCheckStatusIsError = true;
            }
            finally
            {
                IsUpdateCheckBusy = false;
            }

            var snapshot = UpdateCheckStatus;
            // Errors stay for 7 s and other results for 5 s. The download link clears with the
            // text, but only if no newer check replaced it.
            await System.Threading.Tasks.Task.Delay(UpdateCheckStatusIsError ? 7000 : 5000);
            if (UpdateCheckStatus == snapshot)
            {
                UpdateCheckStatus      = string.Empty;
                UpdateCheckDownloadUrl = string.Empty;
            }
        }

        /// <summary>
        /// Opens the URL from the last update check in the default browser; a blank URL does
        /// nothing.
        /// </summary>
        [RelayCommand]
        private void OpenUpdateDownload()
        {
            var url = UpdateCheckDownloadUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Launch failures are logged; no message is shown to the user.
                Program.LogCrash($"SettingsViewModel.OpenUpdateDownload threw:\n{ex}");
            }
        }

        /// <summary>
        /// Opens the store page in the default browser; launch errors are ignored.
        /// </summary>
        [RelayCommand]
        private static void OpenLicenseStore()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://www.softwarevendor.example/software/vaultly") { UseShellExecute = true });
            }
            catch { /* best effort — user can copy the URL manually */ }
        }

        /// <summary>
        /// Shows the license dialog; only when it reports success does this re-read the license and
        /// raise the card's properties.
        /// </summary>
        [RelayCommand]
        private async Task EnterLicenseKey()
        {
            var ok = await Services.LicenseDialogLauncher.ShowAsync();
            if (!ok) return;
            // Without a license gate the old LicenseInfo stays, though the properties are still
            // raised.
            if (Program.LicenseGate is not null)
                Program.LicenseInfo = Program.LicenseGate.Current;
            OnPropertyChanged(nameof(LicenseStatusLabel));
            OnPropertyChanged(nameof(LicenseStatusBg));
            OnPropertyChanged(nameof(LicenseStatusFg));
            OnPropertyChanged(nameof(LicenseHeadline));
            OnPropertyChanged(nameof(LicenseDetails));
            OnPropertyChanged(nameof(ShowActivateButton));
            OnPropertyChanged(nameof(ActivateButtonText));
            OnPropertyChanged(nameof(ShowLicenseManagementButtons));
        }

        // ── License / trial values ───────────────────────────────────────────
        public string LicenseStatusLabel => Program.LicenseInfo.State switch
        {
            FinanceApp.Services.Licensing.LicenseState.TrialActive           => "Free Trial",
            FinanceApp.Services.Licensing.LicenseState.TrialExpired      => "Trial Ended",
            FinanceApp.Services.Licensing.LicenseState.Active          => "Licensed",
            FinanceApp.Services.Licensing.LicenseState.UpdatesExpired    => "Updates Expired",
            FinanceApp.Services.Licensing.LicenseState.Revoked          => "Revoked",
            FinanceApp.Services.Licensing.LicenseState.OfflineCacheValid          => "Offline (cached)",
            FinanceApp.Services.Licensing.LicenseState.OfflineCacheStale   => "Offline (cache stale)",
            _                                                             => "Not Licensed",
        };
        // Subtle palette so the section header doesn't look like an
        // alarm bell. All shades sit close to the chip colors used
        // elsewhere in the app (green/orange/red) at 13% opacity.
        public string LicenseStatusBg => Program.LicenseInfo.State switch
        {
            FinanceApp.Services.Licensing.LicenseState.Active         => "#221A7A3C",
            FinanceApp.Services.Licensing.LicenseState.TrialActive            => "#221A7A3C",
            FinanceApp.Services.Licensing.LicenseState.UpdatesExpired   => "#22C0852D",
            FinanceApp.Services.Licensing.LicenseState.OfflineCacheValid         => "#221E6EC8",
            FinanceApp.Services.Licensing.LicenseState.OfflineCacheStale  => "#22C0852D",
            FinanceApp.Services.Licensing.LicenseState.Revoked         => "#22C0392B",
            FinanceApp.Services.Licensing.LicenseState.TrialExpired     => "#22C0392B",
            _                                                             => "#22C0392B",
        };
        /// <summary>
        /// Text colour matching the header background: the same hues as LicenseStatusBg without the
        /// opacity prefix.
        /// </summary>
        public string LicenseStatusFg => Program.LicenseInfo.State switch
        {
            FinanceApp.Services.Licensing.LicenseState.Active         => "#1A7A3C",
            FinanceApp.Services.Licensing.LicenseState.TrialActive            => "#1A7A3C",
            FinanceApp.Services.Licensing.LicenseState.UpdatesExpired   => "#C0852D",
            FinanceApp.Services.Licensing.LicenseState.OfflineCacheValid         => "#1E6EC8",
            FinanceApp.Services.Licensing.LicenseState.OfflineCacheStale  => "#C0852D",
            FinanceApp.Services.Licensing.LicenseState.Revoked         => "#C0392B",
            FinanceApp.Services.Licensing.LicenseState.TrialExpired     => "#C0392B",
            _                                                             => "#C0392B",
        };
        /// <summary>
        /// One sentence per license state. Trial days use a singular form for 1 ("1 day remaining")
        /// and a generic line when the count is unknown; expiry dates appear only when the snapshot
        /// has one.
        /// </summary>
        public string LicenseHeadline
        {
            get
            {
                // Read once so every branch uses the same LicenseInfo instance.
                var i = Program.LicenseInfo;
                return i.State switch
                {
                    FinanceApp.Services.Licensing.LicenseState.TrialActive               =>
                        (i.TrialDaysRemaining is int d
                            ? (d == 1 ? "1 day remaining in your free trial."
                                       : $"{d} days remaining in your free trial.")
                            : "Free trial active."),
                    FinanceApp.Services.Licensing.LicenseState.TrialExpired         =>
                        "Your 30-day trial has ended. Activate a license to keep using Vaultly.",
                    FinanceApp.Services.Licensing.LicenseState.Active             =>
                        (i.Snapshot?.ExpiresAt is DateTime expires
                            ? $"Updates included until {expires:MMM d, yyyy}."
                            : "License is active."),
                    FinanceApp.Services.Licensing.LicenseState.UpdatesExpired      =>
                        (i.Snapshot?.ExpiresAt is DateTime lapsedAt
                            ? $"Updates ended {lapsedAt:MMM d, yyyy}. The app keeps working — renew to receive new versions."
                            : "Update window has ended. The app keeps working."),
                    FinanceApp.Services.Licensing.LicenseState.OfflineCacheValid            =>
                        "Running on cached license — verifying online failed. We'll retry on next launch.",
                    FinanceApp.Services.Licensing.LicenseState.OfflineCacheStale     =>
                        "Cached license is over 30 days old. Connect to the internet to reverify.",
                    FinanceApp.Services.Licensing.LicenseState.Revoked           =>
                        "This license has been revoked. Please contact support.",
                    _ =>
                        "No license active.",
                };
            }
        }

        /// <summary>
        /// Structured key/value pairs rendered in the license details rows.
        /// Each entry pairs a short label with a formatted value. Built once
        /// per access from the current LicenseInfo state.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.KeyValuePair<string, string>> LicenseDetails
        {
            // A new collection is built on each read, so the view gets fresh rows whenever
            // LicenseDetails is raised.
            get
            {
                var rows = new System.Collections.ObjectModel.ObservableCollection<
                    System.Collections.Generic.KeyValuePair<string, string>>();
                var i = Program.LicenseInfo;
                // Trial rows are used only in the two trial states and when trial data exists;
                // this branch returns before snapshot rows are considered.
                if (i.Trial is not null &&
                    (i.State == FinanceApp.Services.Licensing.LicenseState.TrialActive ||
                     i.State == FinanceApp.Services.Licensing.LicenseState.TrialExpired))
                {
                    rows.Add(new("Started",   i.Trial.StartedAt.ToLocalTime().ToString("MMM d, yyyy")));
                    rows.Add(new("Ends",      i.Trial.ExpiresAt.ToLocalTime().ToString("MMM d, yyyy")));
                    if (i.State == FinanceApp.Services.Licensing.LicenseState.TrialActive &&
                        i.TrialDaysRemaining is int d)
                    {
                        rows.Add(new("Remaining", d == 1 ? "1 day" : $"{d} days"));
                    }
                    return rows;
                }
                // Licensed rows include only the optional fields that are present, then status,
                // seats, and the masked key.
                if (i.Snapshot is not null)
                {
                    if (!string.IsNullOrWhiteSpace(i.Snapshot.LicensedToName))
                        rows.Add(new("Licensed to", i.Snapshot.LicensedToName));
                    if (!string.IsNullOrWhiteSpace(i.Snapshot.LicensedToEmail))
                        rows.Add(new("Email", i.Snapshot.LicensedToEmail));
                    rows.Add(new("Status", i.Snapshot.Status));
                    if (i.Snapshot.IssuedAt is DateTime issued)
                        rows.Add(new("Issued",  issued.ToLocalTime().ToString("MMM d, yyyy")));
                    if (i.Snapshot.ExpiresAt is DateTime exp)
                        rows.Add(new("Updates until", exp.ToLocalTime().ToString("MMM d, yyyy")));
                    // Seats read as used of maximum, e.g. "2 of 3 used".
                    rows.Add(new("Seats", $"{i.Snapshot.ActivationCount} of {i.Snapshot.MaxSeats} used"));
                    if (!string.IsNullOrWhiteSpace(i.Snapshot.LicenseKey))
                    {
                        var key = i.Snapshot.LicenseKey;
                        // Keys longer than 8 characters show fixed bullets plus the last five
                        // characters; shorter keys are shown whole.
                        var masked = key.Length > 8
                            ? "•••••-•••••-•••••-" + key[^5..]
                            : key;
                        rows.Add(new("License key", masked));
                    }
                    return rows;
                }
                // Shown when there is neither trial data in a trial state nor a license snapshot.
                rows.Add(new("Status", "No license activated."));
                return rows;
            }
        }

        public bool ShowActivateButton
        {
            get
            {
                // Read once so all four comparisons use the same state value.
                var s = Program.LicenseInfo.State;
                // Show for no license, the trial states and lapsed updates;
                // hide otherwise.
                return s == FinanceApp.Services.Licensing.LicenseState.Unlicensed             ||
                       s == FinanceApp.Services.Licensing.LicenseState.TrialActive            ||
                       s == FinanceApp.Services.Licensing.LicenseState.TrialExpired      ||
                       s == FinanceApp.Services.Licensing.LicenseState.UpdatesExpired;
            }
        }
        /// <summary>
        /// Lapsed updates get renewal wording; every other state that shows the button gets the
        /// activation wording.
        /// </summary>
        public string ActivateButtonText => Program.LicenseInfo.State switch
        {
            FinanceApp.Services.Licensing.LicenseState.UpdatesExpired => "Renew updates",
            _                                                             => "Activate license",
        };

        /// <summary>
        /// Show Refresh + Deactivate only when the user has a server-side
        /// license bound to this machine (Licensed, UpdatesExpired, Revoked,
        /// Offline or OfflineExpired). Hidden on no license / Free-Trial /
        /// TrialExpired so the affordances don't promise an action the
        /// current state can't honor.
        /// </summary>
        public bool ShowLicenseManagementButtons => Program.LicenseInfo.State switch
        {
            FinanceApp.Services.Licensing.LicenseState.Active       => true,
            FinanceApp.Services.Licensing.LicenseState.UpdatesExpired => true,
            FinanceApp.Services.Licensing.LicenseState.OfflineCacheValid      => true,
            FinanceApp.Services.Licensing.LicenseState.OfflineCacheStale => true,
            FinanceApp.Services.Licensing.LicenseState.Revoked        => true,
            _                                                          => false,
        };

        // True when the LicenseManagementStatus banner should be shown. Empty
        // string (the "no recent action" state) hides the banner entirely.
        public bool HasLicenseManagementStatus =>
            !string.IsNullOrWhiteSpace(LicenseManagementStatus);

        /// <summary>
        /// Text colour for the status banner — green for success / info,
        /// red for error.
        /// </summary>
        public string LicenseManagementStatusFg =>
            LicenseManagementStatusIsError ? "#A8302A" : "#1A7A3C";

        /// <summary>
        /// Hide Refresh / Deactivate while the confirm strip is showing OR
        /// an action is in flight, so the user can't accidentally
        /// double-fire or miss the confirm prompt.
        /// </summary>
        public bool ShowLicenseManagementActionsRow =>
            !IsDeactivateConfirmVisible && !IsLicenseManagementBusy;

        /// <summary>
        /// The update-check result banner is hidden entirely when
        /// UpdateCheckStatus is empty.
        /// </summary>
        public bool HasUpdateCheckStatus => !string.IsNullOrWhiteSpace(UpdateCheckStatus);

        /// <summary>
        /// The download button only shows when the checker located a newer
        /// release with a download URL.
        /// </summary>
        public bool HasUpdateCheckDownloadUrl => !string.IsNullOrWhiteSpace(UpdateCheckDownloadUrl);

        /// <summary>
        /// Status-banner text colour for the update-check result. Green when
        /// the probe confirmed the latest version, red when it failed —
        /// same swatch palette the license-management banner uses.
        /// </summary>
        public string UpdateCheckStatusFg =>
            UpdateCheckStatusIsError ? "#A8302A" : "#1A7A3C";
    }
}
