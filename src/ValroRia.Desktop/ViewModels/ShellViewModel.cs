/*
 * Holds the state the desktop shell binds to and sends user actions to local storage, the account
 * API, a GitHub client, network inspection, the tool package catalog and a WSL runner. Most
 * actions run through Guard, which counts operations in flight for IsBusy and turns exceptions
 * into Status text. Account actions also go through AccountAction, which runs them one at a time
 * on a single-slot semaphore, reacts to Locked and Unauthorized responses, and writes the session
 * to the vault afterwards. Edits to a note start a delayed autosave keyed by note id, and
 * snapshots whose write fails stay in memory until a later write succeeds. InitializeAsync
 * prepares the local store and loads settings, preferences, notes and packages, and
 * RestoreAccountAsync then uses the ApiUrl it loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ValroRia.Core.Models;
using ValroRia.Core.Tools;
using ValroRia.Core.Validation;
using ValroRia.Application.Tools;
using ValroRia.Infrastructure.Networking;
using ValroRia.Infrastructure.Persistence;
using ValroRia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace ValroRia.Desktop.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private readonly LocalStore local;
    private readonly GitHubClient github;
    private readonly AccountClient account;
    private readonly SessionVault vault;
    private readonly AuthorizedHttpHeaderChecker headerChecker;
    private readonly ToolPackageStore packageStore;
    private readonly LinuxToolRunner linuxRunner;
    private readonly AvatarStore avatars;
    private readonly ILogger<ShellViewModel> logger;
    /// <summary>
    /// Single-slot gate shared by AccountAction and PollModerationStatusAsync, so only one account
    /// request runs at a time. Each holder writes account.Session back to the vault before
    /// releasing it.
    /// </summary>
    private readonly SemaphoreSlim accountGate = new(1, 1);

    /// <summary>
    /// Number of Guard calls in flight. IsBusy stays true until this falls back to zero, so
    /// overlapping operations don't clear the busy flag early.
    /// </summary>
    private int activeOperations;
    /// <summary>
    /// Id of the note in the editor. It starts as a fresh GUID, so edits made before any note is
    /// selected are saved as a new note. NewNote and OnSelectedNoteChanged replace it.
    /// </summary>
    private string noteId = Guid.NewGuid().ToString();
    /// <summary>
    /// Set while the editor fields are filled from code, so the change hooks don't schedule an
    /// autosave for a load rather than an edit.
    /// </summary>
    private bool loadingNote;
    /// <summary>
    /// One pending delay token per note id. A newer edit of the same note cancels and replaces the
    /// older one.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> pendingSaves = [];
    /// <summary>
    /// Autosave tasks that FlushNotesAsync waits for. Finished tasks are pruned each time a new
    /// save is scheduled.
    /// </summary>
    private readonly List<Task> saveTasks = [];
    /// <summary>
    /// Snapshots whose last write failed, keyed by note id. While this is not empty,
    /// HasUnsavedNotes is true and RestoreAsync refuses to run.
    /// </summary>
    private readonly Dictionary<string, Note> failedNotes = [];
    /// <summary>
    /// Makes sure the OperationCompleted handler is attached only once, even if LoadPreferences
    /// runs again.
    /// </summary>
    private bool catalogBound;

    public ShellViewModel(LocalStore store, GitHubClient github, AccountClient account, SessionVault vault, ToolViewModel tool,
        AuthorizedHttpHeaderChecker headerChecker, ToolPackageStore packageStore, LinuxToolRunner linuxToolRunner,
        AvatarStore avatarStore, ILogger<ShellViewModel> logger)
    {
        local = store;
        this.github = github;
        this.account = account;
        this.vault = vault;
        this.headerChecker = headerChecker;
        this.packageStore = packageStore;
        linuxRunner = linuxToolRunner;
        avatars = avatarStore;
        this.logger = logger;
        // Tool is the only dependency exposed publicly. The rest are held privately for the
        // lifetime of this view model.
        Tool = tool;
    }

    /// <summary>
    /// Each [ObservableProperty] field generates a public property with change notification and
    /// partial On...Changed hooks. Several of those hooks are implemented at the end of the class.
    /// </summary>
    [ObservableProperty] private string status = "Локальные инструменты готовы к работе.";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string apiUrl = "";
    [ObservableProperty] private string githubOwner = "";
    [ObservableProperty] private string supportEmail = "";
    [ObservableProperty] private bool showContext = true;
    [ObservableProperty] private string email = "";
    [ObservableProperty] private bool rememberMe = true;
    [ObservableProperty] private string userName = "";
    [ObservableProperty] private string newUserName = "";
    [ObservableProperty] private string newEmail = "";
    [ObservableProperty] private SessionInfo? selectedSession;
    public ObservableCollection<SessionInfo> Sessions { get; } = [];
    [ObservableProperty] private bool canManageRoles;
    [ObservableProperty] private Visibility adminPanelVisibility = Visibility.Collapsed;
    [ObservableProperty] private bool isOwner;
    [ObservableProperty] private string adminQuery = "";
    [ObservableProperty] private string adminNewUserName = "";
    [ObservableProperty] private string adminModerationReason = "";
    /// <summary>
    /// Duration in days for mute and suspend. ModerateSelectedUserAsync checks it against a limit
    /// for each action and converts it to minutes.
    /// </summary>
    [ObservableProperty] private int adminModerationDurationDays = 1;
    /// <summary>
    /// Holds one of the ids from ModerationActions. That id is the action string sent to the
    /// server.
    /// </summary>
    [ObservableProperty] private string selectedModerationAction = "warn";
    [ObservableProperty] private string selectedRole = "Member";
    [ObservableProperty] private AdminUserInfo? selectedAdminUser;
    public ObservableCollection<AdminUserInfo> AdminUsers { get; } = [];
    /// <summary>
    /// Each option pairs the id sent to the server with the label shown in the UI.
    /// </summary>
    public IReadOnlyList<ModerationOption> ModerationActions { get; } = [
        new("warn", "Выдать предупреждение"), new("block", "Заблокировать"), new("unblock", "Снять блокировку"),
        new("suspend", "Временная блокировка"), new("unsuspend", "Снять временную блокировку"),
        new("mute", "Мут"), new("unmute", "Снять мут"), new("review", "Вызвать на проверку"), new("review-pass", "Отметить проверку пройденной")];
    /// <summary>
    /// Each option holds a role id, a display label and a hex colour string for the role badge.
    /// </summary>
    public IReadOnlyList<RoleOption> AvailableRoles { get; } = [
        new("Admin", "Администратор", "#F97316"), new("Moderator", "Модератор", "#EAB308"),
        new("Analyst", "Аналитик", "#38BDF8"), new("Member", "Участник", "#A78BFA"),
        new("Guest", "Гость", "#94A3B8")];
    /// <summary>
    /// Runs an account call inside Guard while holding accountGate. A Locked response marks the app
    /// locked and stores that flag in settings, so it survives a restart. An Unauthorized response
    /// drops the client session and clears the session list. Both cases rethrow, so Guard still
    /// reports the failure in Status and the success text is skipped. The finally block always
    /// writes the session and then releases the gate.
    /// </summary>
    private async Task AccountAction(Func<Task> action, string? success = null) => await Guard(async () =>
    {
        // The wait happens inside Guard, so a call queued behind another one already counts as
        // busy.
        await accountGate.WaitAsync();
        try
        {
            await action();
        }
        catch (AccountApiException exception) when (exception.StatusCode == HttpStatusCode.Locked)
        {
            ApplicationLockMessage = exception.Message;
            IsApplicationLocked = true;
            await local.SetSettingAsync("accountModerationLock", "true");
            throw;
        }
        catch (AccountApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Clears the client session before the finally block writes account.Session to the
            // vault.
            account.Restore(null);
            ProfileText = "Сессия недействительна. Войдите снова.";
            Sessions.Clear();
            throw;
        }
        finally
        {
            // Persist rotated tokens whether the operation succeeds, is rejected, or is cancelled.
            try { await vault.SaveAsync(RememberMe ? account.Session : null); }
            finally { accountGate.Release(); }
        }
    }, success);

    [RelayCommand]
    private Task RenameAsync() => AccountAction(async () =>
    {
        // Validation throws ArgumentException before any request is sent, and Guard shows its
        // message. The profile is then reloaded so the name shown comes from the server.
        AccountValidation.ValidateUserName(NewUserName);
        await account.RenameAsync(NewUserName); await LoadProfile();
    }, "Имя пользователя изменено.");

    [RelayCommand]
    private Task LoadSessionsAsync() => AccountAction(async () =>
    {
        // The server list replaces the collection completely, so sessions that have ended
        // disappear.
        IReadOnlyList<SessionInfo> sessions = await account.SessionsAsync(); Sessions.Clear(); foreach (SessionInfo item in sessions) Sessions.Add(item);
    }, "Список активных сессий обновлён.");

    public Task RevokeSelectedSessionAsync() => AccountAction(async () =>
    {
        // With nothing selected the action returns normally, so Guard still shows the success
        // text.
        if (SelectedSession is null) return;
        // Captured before the await, so the same session is revoked and removed even if the
        // selection changes while the request runs.
        var selected = SelectedSession;
        await account.RevokeSessionAsync(selected); Sessions.Remove(selected);
        if (selected.IsCurrent) ProfileText = "Текущая сессия отозвана. Войдите снова.";
    }, "Сессия отозвана на сервере.");

    public Task RevokeAllSessionsAsync() => AccountAction(async () =>
    {
        await account.RevokeAllAsync(); Sessions.Clear(); ProfileText = "Все сессии отозваны. Войдите снова.";
    }, "Все сессии отозваны.");

    public Task ChangePasswordAsync(string current, string replacement, string confirmation) => AccountAction(async () =>
    {
        AccountValidation.ValidateNewPassword(replacement);
        // Confirmation is compared only after the new password passes validation, so a password
        // that fails the rules is reported first.
        if (replacement != confirmation) throw new ArgumentException("Пароли не совпадают.");
        // The local session list is cleared after the change, matching the success text that says
        // old sessions are revoked.
        await account.ChangePasswordAsync(current, replacement); Sessions.Clear(); ProfileText = "Пароль изменён. Войдите с новым паролем.";
    }, "Пароль изменён; старые сессии отозваны.");

    public Task ChangeEmailAsync(string password) => AccountAction(async () =>
    {
        AccountValidation.ValidateEmail(NewEmail); await account.ChangeEmailAsync(NewEmail, password);
    }, "Ссылка отправлена на новый адрес. До подтверждения прежний email остаётся действующим.");

    public Task DeleteAccountAsync(string password, string confirmation) => AccountAction(async () =>
    {
        await account.DeleteAccountAsync(password, confirmation);
        ProfileText = "Серверный аккаунт удалён. Локальные заметки сохранены."; Sessions.Clear();
    }, "Аккаунт удалён на сервере.");

    [RelayCommand]
    private Task SearchAdminUsersAsync() => AccountAction(async () =>
    {
        // Results replace the admin list completely. The query is the current AdminQuery text.
        var users = await account.SearchUsersAsync(AdminQuery); AdminUsers.Clear(); foreach (var user in users) AdminUsers.Add(user);
    }, "Список пользователей обновлён.");

    [RelayCommand]
    private Task AssignRoleAsync() => AccountAction(async () =>
    {
        // Throwing here, instead of returning quietly, makes Guard show the prompt rather than a
        // success message.
        if (SelectedAdminUser is null) throw new ArgumentException("Выберите пользователя.");
        var target = SelectedAdminUser;
        await account.AssignRoleAsync(target.UserName, SelectedRole);
        // Repeats the search and reselects the same user by name, so the panel shows the updated
        // role.
        await RefreshAdminUsersAsync(target.UserName);
    }, "Роль пользователя обновлена.");

    [RelayCommand]
    private Task RenameManagedUserAsync() => AccountAction(async () =>
    {
        if (SelectedAdminUser is null) throw new ArgumentException("Выберите пользователя.");
        AccountValidation.ValidateUserName(AdminNewUserName);
        // Reselects by the name the server returns, because the rename changed it.
        var renamed = await account.RenameManagedUserAsync(SelectedAdminUser.UserName, AdminNewUserName);
        await RefreshAdminUsersAsync(renamed.UserName);
    }, "Профиль пользователя обновлён.");

    [RelayCommand]
    private Task ModerateSelectedUserAsync() => AccountAction(async () =>
    {
        if (SelectedAdminUser is null) throw new ArgumentException("Выберите пользователя.");
        // The reason needs at least five characters after trimming, and the trimmed text is what
        // is sent.
        if (string.IsNullOrWhiteSpace(AdminModerationReason) || AdminModerationReason.Trim().Length < 5)
            throw new ArgumentException("Укажите причину длиной не менее 5 символов.");
        int? minutes = null;
        // Only mute and suspend carry a duration. Every other action sends null minutes.
        if (SelectedModerationAction is "mute" or "suspend")
        {
            // The limit is 30 days for mute and 365 for suspend.
            var maximum = SelectedModerationAction == "mute" ? 30 : 365;
            if (AdminModerationDurationDays < 1 || AdminModerationDurationDays > maximum)
                throw new ArgumentException($"Срок должен быть от 1 до {maximum} дней.");
            // 1440 minutes per day, so 7 days gives 10080. The range check above caps the value at
            // 365 × 1440 = 525600.
            minutes = checked(AdminModerationDurationDays * 1440);
        }
        var user = SelectedAdminUser;
        await account.ModerateUserAsync(new(user.UserName, SelectedModerationAction, AdminModerationReason.Trim(), minutes));
        // Cleared after a successful call, so the next moderation action needs a new reason.
        AdminModerationReason = "";
        await RefreshAdminUsersAsync(user.UserName);
    }, "Действие модерации сохранено в журнале.");

    private async Task RefreshAdminUsersAsync(string selectedName)
    {
        var users = await account.SearchUsersAsync(AdminQuery); AdminUsers.Clear(); foreach (var user in users) AdminUsers.Add(user);
        // Case-insensitive match on the user name. SelectedAdminUser becomes null if the user no
        // longer appears in the results.
        SelectedAdminUser = AdminUsers.FirstOrDefault(user => string.Equals(user.UserName, selectedName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Background refresh of mute state and warnings. It skips when there is no profile, the app is
    /// already locked, or there is no session. It shares accountGate but not Guard, so it leaves
    /// IsBusy and Status alone. It handles Locked, Unauthorized and network errors itself and does
    /// not rethrow them.
    /// </summary>
    public async Task PollModerationStatusAsync()
    {
        if (!HasProfileAccount || IsApplicationLocked || account.Session is null) return;
        await accountGate.WaitAsync();
        try
        {
            var profile = await account.ProfileAsync();
            // Muted only while MutedUntil lies in the future. A null or past value clears the
            // flag.
            IsMuted = profile.MutedUntil is { } mutedUntil && mutedUntil > DateTimeOffset.UtcNow;
            ModerationWarnings.Clear();
            foreach (var notice in profile.ModerationNotices ?? [])
                ModerationWarnings.Add(notice);
            // Shows the count and the reason of the notice at index 0. For example, three notices
            // show a count of 3 and the first notice's reason.
            ModerationWarningText = ModerationWarnings.Count == 0 ? "" : $"Предупреждений: {ModerationWarnings.Count}. Последнее: {ModerationWarnings[0].Reason}";
        }
        catch (AccountApiException exception) when (exception.StatusCode == HttpStatusCode.Locked)
        {
            ApplicationLockMessage = exception.Message;
            IsApplicationLocked = true;
            await local.SetSettingAsync("accountModerationLock", "true");
        }
        catch (AccountApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Setting HasProfileAccount to false also stops later polls at the guard clause above.
            account.Restore(null); HasProfileAccount = false; ProfileAvatar = null; ProfileText = "Сессия недействительна. Войдите снова.";
        }
        catch (HttpRequestException)
        {
            // Keep the current local page when the server is temporarily unreachable.
        }
        finally
        {
            // A successful token exchange rotates the supplied refresh token. The gate is released
            // even when the vault write fails, as in AccountAction.
            try { await vault.SaveAsync(RememberMe ? account.Session : null); }
            finally { accountGate.Release(); }
        }
    }

    /// <summary>
    /// Same sign-in steps as LoginAsync. On success, LoadProfile clears the lock flag both in
    /// memory and in settings.
    /// </summary>
    public Task RetryRestrictedLoginAsync(string password) => AccountAction(async () =>
    {
        AccountValidation.ValidateEmail(Email);
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Введите пароль.");
        await account.LoginAsync(new(Email, password, null, null));
        await vault.SaveAsync(RememberMe ? account.Session : null);
        await LoadProfile();
    }, "Проверка пройдена, доступ восстановлен.");

    [ObservableProperty] private bool hasProfileAccount;
    [ObservableProperty] private string? profileAccountId;
    [ObservableProperty] private bool isApplicationLocked;
    [ObservableProperty] private Visibility applicationLockVisibility = Visibility.Collapsed;
    [ObservableProperty] private string applicationLockMessage = "Доступ приостановлен до проверки администрацией.";
    [ObservableProperty] private bool isMuted;
    [ObservableProperty] private string moderationWarningText = "";
    [ObservableProperty] private string profileRoleName = "";
    [ObservableProperty] private Brush profileRoleBrush = RoleOption.CreateBrush("#94A3B8");
    private string profileText = "Войдите, чтобы загрузить данные аккаунта.";
    /// <summary>
    /// The getter appends an account id line whenever ProfileAccountId is set, so text assigned
    /// without the id still shows it.
    /// </summary>
    public string ProfileText
    {
        get
        {
            var text = profileText;
            if (ProfileAccountId is not null) text += $"\nID аккаунта: {ProfileAccountId}";
            return text;
        }
        set => SetProperty(ref profileText, value);
    }
    [ObservableProperty] private BitmapImage? profileAvatar;
    [ObservableProperty] private string noteSearch = "";
    [ObservableProperty] private bool rememberWindow = true;
    [ObservableProperty] private bool rememberPage = true;
    [ObservableProperty] private bool reducedMotion;
    public ObservableCollection<RepositoryInfo> Repositories { get; } = [];
    public ToolViewModel Tool { get; }
    public ObservableCollection<ToolOperation> FavoriteOperations { get; } = [];
    public ObservableCollection<ToolOperation> RecentOperations { get; } = [];
    public ObservableCollection<ImportedToolPackage> ImportedPackages { get; } = [];
    public ObservableCollection<string> LinuxDistros { get; } = [];
    public ObservableCollection<string> LinuxEntryFiles { get; } = [];
    [ObservableProperty] private string generated = "";
    [ObservableProperty] private string packageUrl = "";
    public ObservableCollection<ModerationNotice> ModerationWarnings { get; } = [];
    /// <summary>
    /// Set by InitializeAsync from the welcomed setting, which CompleteWelcomeAsync writes.
    /// </summary>
    public bool NeedsWelcome { get; private set; }
    public bool HasUnsavedNotes => failedNotes.Count > 0;
    [ObservableProperty] private Note? selectedNote;
    [ObservableProperty] private string noteTitle = "Новая заметка";
    [ObservableProperty] private string noteContent = "";
    [ObservableProperty] private bool notePinned;
    [ObservableProperty] private bool noteFavorite;
    [ObservableProperty] private int passwordLength = 24;
    [ObservableProperty] private int passwordCount = 1;
    [ObservableProperty] private bool upper = true;
    [ObservableProperty] private bool lower = true;
    [ObservableProperty] private bool digits = true;
    [ObservableProperty] private bool symbols = true;
    [ObservableProperty] private bool excludeAmbiguous = true;
    public ObservableCollection<Note> Notes { get; } = [];
    [ObservableProperty] private ImportedToolPackage? selectedImportedPackage;
    [ObservableProperty] private string linuxRuntimeStatus = "Проверьте наличие WSL для запуска Linux-инструментов.";
    [ObservableProperty] private bool linuxAvailable;
    [ObservableProperty] private string? selectedLinuxDistro;
    [ObservableProperty] private string? selectedLinuxEntryFile;
    [ObservableProperty] private string selectedLinuxRuntime = "python3";
    [ObservableProperty] private string linuxToolOutput = "Вывод выбранного Linux-инструмента появится здесь.";

    /// <summary>
    /// Debounce step called by every editor property hook. It cancels any pending save for the same
    /// note and starts a new delayed save, so the delay restarts on each change. Only the last
    /// snapshot taken within 600 ms is written. Pending saves are keyed by noteId, so switching
    /// notes leaves the other note's pending save running.
    /// </summary>
    private void ScheduleSave()
    {
        if (loadingNote) return;
        if (pendingSaves.Remove(noteId, out var previous)) previous.Cancel();
        var cancellation = new CancellationTokenSource();
        pendingSaves[noteId] = cancellation;
        // The snapshot is taken now, so edits made later don't change what this save writes.
        var snapshot = new Note(noteId, NoteTitle, NoteContent, NotePinned, NoteFavorite, DateTimeOffset.UtcNow);
        saveTasks.RemoveAll(task => task.IsCompleted);
        saveTasks.Add(AutosaveAsync(snapshot, cancellation));
    }

    private async Task AutosaveAsync(Note snapshot, CancellationTokenSource cancellation)
    {
        try
        {
            // Cancelling the token ends here through OperationCanceledException, which is ignored,
            // so only the newest edit is written.
            await Task.Delay(600, cancellation.Token);
            await local.SaveNoteAsync(snapshot);
            // A successful write clears any earlier failure recorded for this note.
            failedNotes.Remove(snapshot.Id);
            Status = "Заметка сохранена автоматически.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Keeps the snapshot so RetryFailedNotesAsync can write it later. A later successful
            // save removes it.
            failedNotes[snapshot.Id] = snapshot;
            logger.LogWarning(101, exception, "Autosave failed");
            Status = "Не удалось сохранить заметку. Текст остаётся в памяти; повторите сохранение или экспортируйте его.";
        }
        finally
        {
            // Removes the dictionary entry only if it still belongs to this save, because a newer
            // edit may already have stored its own token under the same id.
            if (pendingSaves.TryGetValue(snapshot.Id, out var current) && current == cancellation)
                pendingSaves.Remove(snapshot.Id);
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Waits for every tracked autosave, including cancelled ones. AutosaveAsync catches every
    /// exception, so this doesn't throw when writes fail; failures appear in failedNotes instead.
    /// </summary>
    public Task FlushNotesAsync() => Task.WhenAll(saveTasks.ToArray());

    /// <summary>
    /// Chooses the check by operation id: DNS resolution, TLS certificate inspection, or header
    /// inspection by default, all using Tool.Input. Errors go to Tool.Message, not Status. It
    /// bypasses Guard, so IsBusy is untouched and uncaught exception types reach the caller.
    /// </summary>
    public async Task RunAuthorizedHeaderCheckAsync(string operation)
    {
        // Clears the previous message so a successful run doesn't keep an old error.
        Tool.Message = "";
        try
        {
            Tool.RecordExternalResult(operation switch
            {
                "recon.dns" => await headerChecker.ResolveDnsAsync(Tool.Input),
                "security.tls-certificate" => await headerChecker.InspectTlsAsync(Tool.Input),
                _ => await headerChecker.InspectAsync(Tool.Input)
            });
        }
        catch (ArgumentException exception) { Tool.Message = exception.Message; }
        catch (HttpRequestException) { Tool.Message = "HTTPS-запрос не выполнен. Проверьте сертификат, доступность цели и настройки сети."; }
        catch (SocketException) { Tool.Message = "DNS-запрос не выполнен. Проверьте имя домена и доступность системного DNS."; }
        catch (TaskCanceledException) { Tool.Message = "Сетевая проверка превысила лимит времени 10 секунд."; }
    }

    /// <summary>
    /// Waits for pending autosaves first so their results are in failedNotes, then writes each
    /// failed snapshot. The values are copied to an array because the loop removes entries. If a
    /// write throws, the loop stops, that note and the ones after it stay recorded, and Guard
    /// reports the error.
    /// </summary>
    public Task RetryFailedNotesAsync() => Guard(async () =>
    {
        await FlushNotesAsync();
        foreach (var note in failedNotes.Values.ToArray())
        {
            await local.SaveNoteAsync(note);
            failedNotes.Remove(note.Id);
        }
    }, "Ожидающие заметки сохранены.");

    public async Task InitializeAsync() => await Guard(async () =>
    {
        await local.InitializeAsync();
        var deviceId = await local.GetSettingAsync("deviceId");
        // The device id is created once and stored, so later runs send the same id. The "N" format
        // is 32 hex digits without hyphens.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            deviceId = Guid.NewGuid().ToString("N");
            await local.SetSettingAsync("deviceId", deviceId);
        }
        account.SetDeviceIdentity(deviceId, Environment.MachineName);
        // True unless the setting is exactly "true", so a missing value shows the welcome.
        NeedsWelcome = await local.GetSettingAsync("welcomed") != "true";
        // Restores a lock recorded by an earlier Locked response, until LoadProfile clears it.
        if (await local.GetSettingAsync("accountModerationLock") == "true")
        {
            IsApplicationLocked = true;
            ApplicationLockMessage = "Доступ приостановлен. Повторите вход после завершения проверки администрацией.";
        }
        ApiUrl = await local.GetSettingAsync("api") ?? "";
        GithubOwner = await local.GetSettingAsync("github") ?? "";
        SupportEmail = await local.GetSettingAsync("support") ?? "";
        // A missing setting gives the default here: context is shown unless the value is "false",
        // and reduced motion is on only when the value is "true".
        ShowContext = await local.GetSettingAsync("context") != "false";
        ReducedMotion = await local.GetSettingAsync("motion") == "true";
        await LoadPreferences();
        await LoadNotes();
        await LoadImportedPackagesAsync();
    });

    /// <summary>
    /// Runs only when an API address is configured. It configures the client, loads the stored
    /// session, refreshes it, saves the refreshed session and loads the profile. A session found in
    /// the vault was saved while RememberMe was on, so the flag is turned back on to keep saving
    /// it.
    /// </summary>
    public async Task RestoreAccountAsync()
    {
        if (ApiUrl.Length > 0)
        {
            await AccountAction(async () =>
            {
                account.Configure(ApiUrl);
                account.Restore(await vault.LoadAsync());
                if (account.Session is not null)
                {
                    RememberMe = true;
                    await account.RefreshAsync();
                    await vault.SaveAsync(account.Session);
                    await LoadProfile();
                }
            });
        }
    }

    /// <summary>
    /// Runs an action with busy tracking and maps failures to Status. Cancellation and
    /// HttpRequestException get fixed messages. ArgumentException, InvalidOperationException,
    /// InvalidDataException and TimeoutException show their own message, which is how the
    /// validation errors in this class reach the user. Any other exception is logged and replaced
    /// with a generic message. Guard never rethrows, so awaiting it does not reveal whether the
    /// action failed.
    /// </summary>
    public async Task Guard(Func<Task> action, string? success = null)
    {
        activeOperations++;
        IsBusy = true;
        try
        {
            await action();
            // Shown only when the action completed. Actions that set Status themselves pass no
            // success text, so their own message stays.
            if (success is not null) Status = success;
        }
        catch (OperationCanceledException)
        {
            Status = "Операция отменена или время ожидания истекло.";
        }
        catch (HttpRequestException)
        {
            Status = "Нет соединения с сервером. Проверьте сеть и адрес API.";
        }
        catch (Exception exception)
        {
            logger.LogWarning(100, exception, "Operation failed");
            Status = exception is ArgumentException or InvalidOperationException or InvalidDataException or TimeoutException
                ? exception.Message
                : "Операция не выполнена. Данные не удалены. Проверьте настройки и доступ к файлам.";
        }
        finally
        {
            activeOperations--;
            // With two overlapping calls, the count is 1 after the first one finishes, so IsBusy
            // stays true until the second one ends.
            IsBusy = activeOperations > 0;
        }
    }

    [RelayCommand]
    private Task SaveSettingsAsync() => Guard(async () =>
    {
        // An empty address is allowed. Anything else must be an absolute https URI.
        if (ApiUrl.Length > 0)
        {
            if (!Uri.TryCreate(ApiUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("API должен использовать HTTPS.");
        }
        // Only stored here. account.Configure is called from RestoreAccountAsync, which is why the
        // success text mentions a restart.
        await local.SetSettingAsync("api", ApiUrl);
        await local.SetSettingAsync("github", GithubOwner); await local.SetSettingAsync("support", SupportEmail);
        await local.SetSettingAsync("context", ShowContext ? "true" : "false"); await local.SetSettingAsync("motion", ReducedMotion ? "true" : "false");
        await local.SetSettingAsync("rememberWindow", RememberWindow ? "true" : "false"); await local.SetSettingAsync("rememberPage", RememberPage ? "true" : "false");
    }, "Настройки сохранены. Новый адрес API применяется после перезапуска.");

    [RelayCommand]
    private Task LoadRepositoriesAsync() => Guard(async () =>
    {
        var items = await github.GetRepositoriesAsync(GithubOwner);
        Repositories.Clear();
        foreach (var item in items) Repositories.Add(item);
        // Replaces any Status the action would otherwise leave, since no success text is passed to
        // Guard.
        Status = items.Count == 0 ? "Репозитории не найдены." : $"Загружено репозиториев: {items.Count}";
    });

    public Task LoginAsync(string password) => AccountAction(async () =>
    {
        // Both checks run before any request, so an invalid email or empty password never reaches
        // the server.
        AccountValidation.ValidateEmail(Email);
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Введите пароль.");
        await account.LoginAsync(new(Email, password, null, null));
        // Stores the new session, or clears the stored one when RememberMe is off, before loading
        // the profile.
        await vault.SaveAsync(RememberMe ? account.Session : null); await LoadProfile();
    }, "Вход выполнен.");

    /// <summary>
    /// Uses Guard rather than AccountAction, so no gate is taken and the vault is not written.
    /// </summary>
    public Task RegisterAsync(string password, string confirmation, bool accepted) => Guard(async () =>
    {
        AccountValidation.ValidateUserName(UserName); AccountValidation.ValidateEmail(Email); AccountValidation.ValidateNewPassword(password);
        // Registration goes ahead only if the terms flag is true.
        if (password != confirmation) throw new ArgumentException("Пароли не совпадают."); if (!accepted) throw new ArgumentException("Необходимо принять условия использования.");
        await account.RegisterAsync(new(UserName, Email, password, accepted));
    }, "Если регистрация доступна, письмо отправлено. Подтвердите почту перед входом.");

    [RelayCommand]
    private Task ForgotAsync() => Guard(() => account.RequestResetAsync(Email), "Если адрес зарегистрирован, письмо отправлено.");

    [RelayCommand]
    private Task ResendAsync() => Guard(() => account.ResendAsync(Email), "Если требуется подтверждение, письмо отправлено.");

    [RelayCommand]
    private Task RefreshProfileAsync() => AccountAction(LoadProfile);

    /// <summary>
    /// Maps the profile onto the UI. Roles set IsOwner and CanManageRoles, and an Owner can always
    /// manage roles. The first role picks the badge name and colour, with Guest used when there are
    /// no roles. A successful load clears the moderation lock in memory and in settings. Every
    /// caller runs it inside AccountAction, so accountGate is already held.
    /// </summary>
    private async Task LoadProfile()
    {
        var profile = await account.ProfileAsync();

        var roles = profile.Roles ?? [];
        // Role names are compared ordinally, so the match is case-sensitive.
        IsOwner = roles.Contains("Owner", StringComparer.Ordinal);
        CanManageRoles = IsOwner || roles.Contains("Admin", StringComparer.Ordinal);
        // For example, roles ["Admin", "Member"] give an Admin badge, and an empty list gives
        // Guest.
        var role = roles.FirstOrDefault() ?? "Guest";
        UserName = profile.UserName; Email = profile.Email; ProfileAccountId = profile.Id;
        HasProfileAccount = true; IsMuted = profile.MutedUntil is { } mutedUntil && mutedUntil > DateTimeOffset.UtcNow;
        ModerationWarnings.Clear();
        foreach (var notice in profile.ModerationNotices ?? [])
            ModerationWarnings.Add(notice);
        ModerationWarningText = ModerationWarnings.Count == 0 ? "" : $"Предупреждений: {ModerationWarnings.Count}. Последнее: {ModerationWarnings[0].Reason}";
        ProfileAvatar = await avatars.LoadAsync(profile.Id); ProfileRoleName = RoleCatalog.RussianName(role);
        ProfileRoleBrush = RoleOption.CreateBrush(RoleCatalog.Color(role));
        ProfileText = $"{profile.UserName}\n{profile.Email}\nТариф: {profile.Plan}\nПочта подтверждена\nДата регистрации: {profile.CreatedAt:d}";
        IsApplicationLocked = false; await local.SetSettingAsync("accountModerationLock", "false");
        // Writes the session only when RememberMe is on. Otherwise the vault keeps whatever the
        // caller last stored.
        if (RememberMe) await vault.SaveAsync(account.Session);
    }

    [RelayCommand]
    private Task LogoutAsync() => AccountAction(async () =>
    {
        // Clear local authorization only after the server sees a valid request.
        await account.LogoutAsync(); await vault.SaveAsync(null);
        // Resets every account-related flag, so the admin panel collapses through
        // OnCanManageRolesChanged and polling stops.
        CanManageRoles = false; IsOwner = false; HasProfileAccount = false;
        ProfileAccountId = null; ProfileAvatar = null;
        AdminUsers.Clear();
        ProfileText = "Вы вышли из аккаунта.";
    }, "Сессия отозвана на сервере.");

    [RelayCommand]
    private Task GenerateAsync() => Guard(async () =>
    {
        var options = new PasswordOptions(PasswordLength, PasswordCount, Upper, Lower,
            Digits, Symbols, ExcludeAmbiguous);
        // Generation runs on a thread-pool thread so the UI stays responsive. Each password goes
        // on its own line.
        Generated = await Task.Run(() => string.Join(Environment.NewLine, PasswordGenerator.Generate(options)));
    }, "Сгенерировано локально. Результат не сохраняется.");

    [RelayCommand]
    private void ClearGenerated() => Generated = "";

    [RelayCommand]
    private void NewNote()
    {
        loadingNote = true;
        try
        {
            // OnSelectedNoteChanged ignores null, so clearing the selection doesn't reload the
            // fields.
            SelectedNote = null;
            noteId = Guid.NewGuid().ToString();
            NoteTitle = "Новая заметка"; NoteContent = ""; NotePinned = false; NoteFavorite = false;
        }
        finally { loadingNote = false; }
    }

    [RelayCommand]
    private Task SearchNotesAsync() => Guard(LoadNotes);

    private async Task LoadNotes()
    {
        // Filtered by the current NoteSearch text, and the results replace the whole list.
        var notes = await local.SearchNotesAsync(NoteSearch);
        Notes.Clear();
        foreach (var note in notes) Notes.Add(note);
    }

    [RelayCommand]
    private Task SaveNoteAsync() => Guard(async () =>
    {
        // Waits for pending autosaves first, so their writes finish before this explicit one.
        await FlushNotesAsync();
        var snapshot = new Note(noteId, NoteTitle, NoteContent, NotePinned, NoteFavorite,
            DateTimeOffset.UtcNow);
        // Recorded as failed before the write, so if the write throws the snapshot stays available
        // to RetryFailedNotesAsync. Success removes it.
        failedNotes[snapshot.Id] = snapshot;
        await local.SaveNoteAsync(snapshot);
        failedNotes.Remove(snapshot.Id);
        await LoadNotes();
    }, "Заметка сохранена.");

    public Task DeleteSelectedNoteAsync() => Guard(async () =>
    {
        var id = SelectedNote?.Id;
        if (id is null) return;
        // Waits for autosaves first, so a pending save can't write the note again after it is
        // deleted.
        await FlushNotesAsync();
        await local.DeleteNoteAsync(id);
        failedNotes.Remove(id);
        // Resets the editor only if the same note is still selected after the awaits.
        if (SelectedNote?.Id == id) NewNote();
        await LoadNotes();
    }, "Заметка удалена.");

    /// <summary>
    /// Exports only the note content. The title is not written.
    /// </summary>
    public Task ExportNoteAsync(string path) => Guard(() => File.WriteAllTextAsync(path, NoteContent), "Заметка экспортирована.");

    public Task ImportNoteAsync(string path) => Guard(async () =>
    {
        // The size in bytes is checked before reading, with a limit of 2,000,000 bytes.
        if (new FileInfo(path).Length > 2_000_000) throw new ArgumentException("Файл превышает 2 МБ.");
        // These assignments run after NewNote has cleared loadingNote, so they schedule an
        // autosave under the new note id.
        var content = await File.ReadAllTextAsync(path); NewNote(); NoteTitle = Path.GetFileNameWithoutExtension(path); NoteContent = content;
    }, "Файл импортирован в редактор. Сохраните заметку.");

    public Task BackupAsync(string path) => Guard(() => local.BackupAsync(path), "Резервная копия сохранена.");
    public Task RestoreAsync(string path) => Guard(async () =>
    {
        // Waits for autosaves, then refuses to run while any snapshot remains unwritten.
        await FlushNotesAsync();
        if (HasUnsavedNotes) throw new InvalidOperationException("Сначала сохраните или экспортируйте заметки, для которых возникла ошибка записи.");
        await local.RestoreAsync(path);
        // Resets the editor so it no longer points at a note id from the data that was replaced.
        NewNote(); await LoadNotes();
    }, "Данные восстановлены. Предыдущая база сохранена рядом с local.db. Перезапустите приложение для применения настроек.");

    /// <summary>
    /// Not wrapped in Guard, so a write error reaches the caller.
    /// </summary>
    public Task CompleteWelcomeAsync() => local.SetSettingAsync("welcomed", "true");

    public Task SaveProfileAvatarAsync(Windows.Storage.StorageFile file) => AccountAction(async () =>
    {
        // The avatar is stored locally under the profile id, so a loaded profile is required. The
        // image is read back from the store after saving.
        if (ProfileAccountId is null) throw new InvalidOperationException("Войдите в профиль, чтобы добавить аватар.");
        await avatars.SaveAsync(ProfileAccountId, file);
        ProfileAvatar = await avatars.LoadAsync(ProfileAccountId);
    }, "Аватар сохранён на этом компьютере.");

    public Task RemoveProfileAvatarAsync() => AccountAction(async () =>
    {
        if (ProfileAccountId is null) throw new InvalidOperationException("Войдите в профиль, чтобы удалить аватар.");
        await avatars.RemoveAsync(ProfileAccountId);
        ProfileAvatar = null;
    }, "Локальный аватар удалён.");

    /// <summary>
    /// Replaces the catalog with what the store returns. It is not wrapped in Guard, so errors
    /// reach the caller, which is usually another Guard action.
    /// </summary>
    public async Task LoadImportedPackagesAsync()
    {
        var packages = await packageStore.LoadAsync();
        ImportedPackages.Clear();
        foreach (var package in packages) ImportedPackages.Add(package);
    }

    /// <summary>
    /// Started without awaiting whenever the selected package changes. The list is cleared first,
    /// so entries from the previous package never remain. Only IO, data and argument errors are
    /// caught, and their message goes to Status.
    /// </summary>
    private async Task LoadLinuxEntryFilesAsync(ImportedToolPackage? package)
    {
        LinuxEntryFiles.Clear(); SelectedLinuxEntryFile = null;
        if (package is null) return;
        try
        {
            // default passes CancellationToken.None, so this listing can't be cancelled.
            foreach (var item in await packageStore.ListLinuxEntryFilesAsync(package, default))
                LinuxEntryFiles.Add(item);
            // Selects the first entry, or null when the package has none.
            SelectedLinuxEntryFile = LinuxEntryFiles.FirstOrDefault();
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException or ArgumentException)
        {
            Status = exception.Message;
        }
    }

    [RelayCommand]
    private Task CheckLinuxRuntimeAsync() => Guard(async () =>
    {
        var info = await linuxRunner.DetectAsync();
        // Replaces the distro list and picks the first one. SelectedLinuxDistro becomes null when
        // none are found.
        LinuxDistros.Clear(); foreach (var item in info.Distributions) LinuxDistros.Add(item);
        LinuxAvailable = info.IsAvailable; SelectedLinuxDistro = LinuxDistros.FirstOrDefault(); LinuxRuntimeStatus = info.Status;
    });

    public Task RefreshLinuxRuntimeAsync() => CheckLinuxRuntimeAsync();

    /// <summary>
    /// Requires a package, a distro and an entry file, and throws an ArgumentException that Guard
    /// shows if any is missing.
    /// </summary>
    public Task RunSelectedLinuxToolAsync() => Guard(async () =>
    {
        if (SelectedImportedPackage is null || string.IsNullOrWhiteSpace(SelectedLinuxDistro) || string.IsNullOrWhiteSpace(SelectedLinuxEntryFile))
            throw new ArgumentException("Выберите ZIP-пакет, дистрибутив WSL и файл запуска.");
        LinuxToolOutput = "Запуск в WSL…";
        var result = await linuxRunner.RunAsync(SelectedImportedPackage, SelectedLinuxDistro, SelectedLinuxEntryFile, SelectedLinuxRuntime);
        // For example, exit code 0 gives the code line, a blank line, then the captured output.
        LinuxToolOutput = $"Код завершения: {result.ExitCode}\n\n{result.Output}";
        Status = result.ExitCode == 0 ? "Linux-инструмент завершился успешно."
            : $"Linux-инструмент завершился с кодом {result.ExitCode}. Проверьте зависимости и вывод.";
    });

    public Task ImportToolArchiveAsync(string path) => Guard(async () =>
    {
        // After the catalog reloads, the new package is reselected by id. That also loads its
        // entry files through OnSelectedImportedPackageChanged.
        var package = await packageStore.ImportFileAsync(path);
        await LoadImportedPackagesAsync();
        SelectedImportedPackage = ImportedPackages.FirstOrDefault(item => item.Id == package.Id);
    }, "ZIP добавлен в каталог. Код не распаковывался и не запускался.");

    [RelayCommand]
    private Task ImportToolUrlAsync() => Guard(async () =>
    {
        var package = await packageStore.ImportUrlAsync(PackageUrl);
        await LoadImportedPackagesAsync();
        SelectedImportedPackage = ImportedPackages.FirstOrDefault(item => item.Id == package.Id);
        // Cleared only after a successful import, so a failed URL stays in the field for editing.
        PackageUrl = "";
    }, "Архив загружен в каталог. Код не распаковывался и не запускался.");

    [RelayCommand]
    private Task RemoveImportedToolAsync() => Guard(async () =>
    {
        if (SelectedImportedPackage is null) throw new ArgumentException("Выберите пакет в каталоге.");
        await packageStore.RemoveAsync(SelectedImportedPackage);
        // Clearing the selection also empties the entry file list through the change hook.
        SelectedImportedPackage = null;
        await LoadImportedPackagesAsync();
    }, "Пакет удалён из каталога.");

    [ObservableProperty] private bool listMode;
    /// <summary>
    /// These defaults of 1440 × 900 apply when no valid saved size exists.
    /// </summary>
    public int SavedWidth { get; private set; } = 1440;
    public int SavedHeight { get; private set; } = 900;
    public string LastPage { get; set; } = "tools";

    private async Task LoadPreferences()
    {
        ListMode = await local.GetSettingAsync("listMode") == "true";
        RememberWindow = await local.GetSettingAsync("rememberWindow") != "false";
        RememberPage = await local.GetSettingAsync("rememberPage") != "false";
        // Out-of-range values are clamped, so 10000 becomes 7680. Text that fails to parse leaves
        // the default.
        if (int.TryParse(await local.GetSettingAsync("windowWidth"), out var value)) SavedWidth = Math.Clamp(value, 640, 7680);
        if (int.TryParse(await local.GetSettingAsync("windowHeight"), out value)) SavedHeight = Math.Clamp(value, 480, 4320);
        LastPage = await local.GetSettingAsync("lastPage") ?? "tools";
        await LoadOperations("favoriteTools", FavoriteOperations);
        await LoadOperations("recentTools", RecentOperations);
        // Attached once, so each completed operation is tracked a single time.
        if (!catalogBound) { Tool.OperationCompleted += OnToolCompleted; catalogBound = true; }
    }

    /// <summary>
    /// A missing setting leaves the list untouched. Ids are de-duplicated, only the first 100 are
    /// kept, and ids unknown to ToolEngine are skipped. Matches are appended without clearing the
    /// list. Invalid JSON is logged and reported in Status without throwing.
    /// </summary>
    private async Task LoadOperations(string key, ObservableCollection<ToolOperation> target)
    {
        var raw = await local.GetSettingAsync(key);
        if (raw is null) return;
        try
        {
            var ids = System.Text.Json.JsonSerializer.Deserialize<string[]>(raw) ?? [];
            foreach (var id in ids.Distinct().Take(100))
                if (ToolEngine.Operations.FirstOrDefault(o => o.Id == id) is { } operation) target.Add(operation);
        }
        catch (System.Text.Json.JsonException exception)
        {
            logger.LogWarning(110, exception, "Invalid tool preferences"); Status = "Не удалось прочитать список инструментов из настроек.";
        }
    }

    /// <summary>
    /// The task is discarded. TrackRecentAsync catches its own exceptions and reports them in
    /// Status.
    /// </summary>
    private void OnToolCompleted(ToolOperation operation) => _ = TrackRecentAsync(operation);

    private async Task TrackRecentAsync(ToolOperation operation)
    {
        try
        {
            // Moves the operation to the front, so one at index 5 moves to 0. The list is then
            // trimmed to 12 and stored as a JSON array of ids.
            RecentOperations.Remove(operation); RecentOperations.Insert(0, operation);
            while (RecentOperations.Count > 12) RecentOperations.RemoveAt(RecentOperations.Count - 1);
            await local.SetSettingAsync("recentTools", System.Text.Json.JsonSerializer.Serialize(RecentOperations.Select(o => o.Id)));
        }
        catch (Exception exception)
        {
            logger.LogWarning(111, exception, "Recent tool metadata write failed"); Status = "Результат готов, но список недавних инструментов не сохранён.";
        }
    }

    [RelayCommand]
    private Task ToggleFavoriteAsync() => Guard(async () =>
    {
        var operation = Tool.SelectedOperation;
        if (operation is null) return;
        // Remove returns false when the operation is absent, so this toggles membership.
        if (!FavoriteOperations.Remove(operation)) FavoriteOperations.Add(operation);
        await local.SetSettingAsync("favoriteTools", System.Text.Json.JsonSerializer.Serialize(FavoriteOperations.Select(o => o.Id)));
    }, "Избранное обновлено.");

    [RelayCommand]
    private Task ClearToolHistoryAsync() => Guard(async () =>
    {
        RecentOperations.Clear(); await local.SetSettingAsync("recentTools", "[]");
    }, "Список недавних инструментов очищен.");

    public Task SaveWindowAsync(int width, int height) => Guard(async () =>
    {
        // Raw sizes are stored here. The clamp is applied when they are loaded.
        if (RememberWindow) { await local.SetSettingAsync("windowWidth", width.ToString()); await local.SetSettingAsync("windowHeight", height.ToString()); }
        if (RememberPage) await local.SetSettingAsync("lastPage", LastPage);
        await local.SetSettingAsync("listMode", ListMode ? "true" : "false");
    });

    partial void OnCanManageRolesChanged(bool value) => AdminPanelVisibility = value ? Visibility.Visible : Visibility.Collapsed;

    partial void OnSelectedAdminUserChanged(AdminUserInfo? value) => AdminNewUserName = value?.UserName ?? "";

    partial void OnIsApplicationLockedChanged(bool value) => ApplicationLockVisibility = value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A null selection is ignored. Otherwise the fields are filled while loadingNote is set, so
    /// loading a note doesn't autosave it.
    /// </summary>
    partial void OnSelectedNoteChanged(Note? value)
    {
        if (value is null) return;
        loadingNote = true;
        try
        {
            noteId = value.Id;
            NoteTitle = value.Title; NoteContent = value.Content; NotePinned = value.Pinned; NoteFavorite = value.Favorite;
        }
        finally { loadingNote = false; }
    }

    /// <summary>
    /// Each editor field change, whether title, content, pinned or favorite, schedules a delayed
    /// save unless loadingNote is set.
    /// </summary>
    partial void OnNoteTitleChanged(string value) => ScheduleSave();

    partial void OnNoteContentChanged(string value) => ScheduleSave();

    partial void OnNotePinnedChanged(bool value) => ScheduleSave();

    partial void OnNoteFavoriteChanged(bool value) => ScheduleSave();

    /// <summary>
    /// Started without awaiting. LoadLinuxEntryFilesAsync clears the previous entries and reports
    /// its own expected errors.
    /// </summary>
    partial void OnSelectedImportedPackageChanged(ImportedToolPackage? value) => _ = LoadLinuxEntryFilesAsync(value);
}
