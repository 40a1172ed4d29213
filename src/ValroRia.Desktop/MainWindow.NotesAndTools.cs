/*
 * Restores the saved window and page and keeps the context panel in step with the window width. It
 * also handles the clipboard, file-picker, note, sign-in and tool actions of the main window.
 * PickOpen and PickSave return a path, or null on cancel, and the note, import, export and backup
 * handlers turn any exception into a status message. Sign-in handlers copy passwords out of their
 * boxes and clear them before awaiting the view model. Repository and support links run inside
 * VM.Guard, which receives the ArgumentException thrown for a rejected URL or an unset support
 * address.
 */
using ValroRia.Core.Models;
using ValroRia.Infrastructure.Networking;
using ValroRia.Desktop.ViewModels;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.ViewManagement;

namespace ValroRia.Desktop;

public partial class MainWindow
{
    private void RestoreWindowAndPage()
    {
        // Runs only when RememberWindow is set. The saved size is clamped to the work area of the
        // window's display, or of the primary one, and centred in it. For example, 1600×1000 on a
        // 1920×1040 work area at the origin is placed at (160, 20).
        if (VM.RememberWindow)
        {
            var work = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
                AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
            var width = Math.Min(VM.SavedWidth, work.Width);
            var height = Math.Min(VM.SavedHeight, work.Height);
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                work.X + (work.Width - width) / 2,
                work.Y + (work.Height - height) / 2,
                width, height));
        }
        if (VM.RememberPage)
        {
            // Notes, generator and settings have no menu position, so they map to negative markers
            // and are shown directly. Admin maps to 5 only with CanManageRoles; without it, admin
            // and any unknown name fall back to 0, the tools page.
            var index = VM.LastPage switch
            {
                "notes" => -1,
                "generator" => -2,
                "plans" => 1,
                "profile" => 2,
                "contacts" => 3,
                "github" => 4,
                "admin" when VM.CanManageRoles => 5,
                "login" => 6,
                "register" => 7,
                "settings" => -3,
                _ => 0,
            };
            if (index == -1) ShowPage(NotesPage);
            else if (index == -2) ShowPage(GeneratorPage);
            else if (index == -3) ShowPage(SettingsPage);
            else SelectNavigation(index);
        }
    }

    private void OnSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e) => UpdateContext();
    private void ContextToggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => UpdateContext();

    private void UpdateContext()
    {
        if (ContextPanel is not null)
        {
            // The panel shows only when ShowContext is on and Root is at least 1350 pixels wide.
            // The null check guards size events that arrive before ContextPanel is set.
            ContextPanel.Visibility = VM.ShowContext && Root.ActualWidth >= 1350
                ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    private void Copy(string value)
    {
        // Only a COMException is caught, and it is reported as a busy clipboard with a hint to
        // retry. Any other exception is not caught here.
        try
        {
            var package = new DataPackage();
            package.SetText(value);
            Clipboard.SetContent(package);
            VM.Status = "Скопировано в буфер обмена.";
        }
        catch (COMException) { VM.Status = "Буфер обмена занят. Повторите попытку."; }
    }

    private void CopyGenerated(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Copy(VM.Generated);

    private async Task<string?> PickSave(string name, string extension)
    {
        // Offers only the single given extension and returns null when the save dialog is
        // cancelled.
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = name };
        picker.FileTypeChoices.Add("Файл", new System.Collections.Generic.List<string> { extension });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        return (await picker.PickSaveFileAsync())?.Path;
    }

    private async Task<string?> PickOpen(params string[] extensions)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // Each given extension becomes a filter; a cancelled picker gives null.
        foreach (var extension in extensions) picker.FileTypeFilter.Add(extension);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        return (await picker.PickSingleFileAsync())?.Path;
    }

    private async void ImportNote(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Accepts .txt and .md. Cancelling does nothing, and any failure while picking or
        // importing shows one generic status.
        try { var path = await PickOpen(".txt", ".md"); if (path != null) await VM.ImportNoteAsync(path); }
        catch (Exception) { VM.Status = "Не удалось открыть файл."; }
    }

    private async void ExportNote(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try { var path = await PickSave("note", ".md"); if (path != null) await VM.ExportNoteAsync(path); }
        catch (Exception) { VM.Status = "Не удалось экспортировать файл."; }
    }

    private async void Backup(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Suggests a .db file named after the app; a null path means the user cancelled.
        try { var path = await PickSave("ValroRia-backup", ".db"); if (path != null) await VM.BackupAsync(path); }
        catch (Exception) { VM.Status = "Не удалось создать резервную копию."; }
    }

    private async void DeleteNote(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Does nothing when no note is selected, and deletes only after confirmation because the
        // delete cannot be undone.
        if (VM.SelectedNote == null) return;
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        { XamlRoot = Root.XamlRoot, Title = "Удалить заметку?", Content = "Это действие нельзя отменить.",
          PrimaryButtonText = "Удалить", CloseButtonText = "Отмена",
          DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            await VM.DeleteSelectedNoteAsync();
    }

    private async void Login(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The password is copied and the box cleared before the await, so the box is already empty
        // while the sign-in runs and even if it throws. Register and RetryRestrictedLogin follow
        // the same order.
        var password = LoginPassword.Password;
        LoginPassword.Password = "";
        await VM.LoginAsync(password);
    }

    private async void Register(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var password = RegisterPassword.Password;
        var confirmation = Confirmation.Password;
        RegisterPassword.Password = "";
        Confirmation.Password = "";
        // IsChecked is a nullable bool, so comparing it with true treats an unset box as not
        // accepted.
        await VM.RegisterAsync(password, confirmation, Terms.IsChecked == true);
    }

    private async void RetryRestrictedLogin(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var password = RestrictionPassword.Password;
        RestrictionPassword.Password = "";
        await VM.RetryRestrictedLoginAsync(password);
    }

    private void QuickNote(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The new note is created before the switch, so the Notes page opens on it.
        VM.NewNoteCommand.Execute(null);
        ShowPage(NotesPage);
    }

    private void QuickGenerator(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ShowPage(GeneratorPage);

    /// <summary>
    /// Network operations go to ShellViewModel's checks, which send one request; every other
    /// operation runs locally in the tool engine through the Tools view model's command.
    /// </summary>
    private async void RunTool(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (VM.Tool.SelectedOperation is { IsNetwork: true } operation) await VM.RunAuthorizedHeaderCheckAsync(operation.Id);
        else if (VM.Tool.RunCommand.CanExecute(null)) await VM.Tool.RunCommand.ExecuteAsync(null);
    }

    private void SelectOperation(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        if (e.ClickedItem is ValroRia.Core.Tools.ToolOperation operation) VM.Tool.SelectedOperation = operation;
    }

    private async void OpenRepository(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        await VM.Guard(async () =>
        {
            // Opens the link only when the item is a RepositoryInfo whose HtmlUrl passes
            // GitHubClient.IsSafeUrl. Otherwise the ArgumentException is handed to Guard. The
            // launch result is ignored.
            if (e.ClickedItem is not RepositoryInfo repository || !GitHubClient.IsSafeUrl(repository.HtmlUrl))
                throw new ArgumentException("Недопустимый адрес репозитория.");
            _ = await Windows.System.Launcher.LaunchUriAsync(new Uri(repository.HtmlUrl));
        });
    }

    private async void OpenSupport(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // While the account is muted, the handler stops before composing any mail.
        if (VM.IsMuted) { VM.Status = "Отправка обращений отключена на время мута."; return; }
        await VM.Guard(async () =>
        {
            // The support address must parse and must equal its parsed Address exactly, so a
            // display-name form such as a name followed by an address in angle brackets is
            // refused.
            if (!System.Net.Mail.MailAddress.TryCreate(VM.SupportEmail, out var address) || address.Address != VM.SupportEmail)
                throw new ArgumentException("Адрес поддержки не настроен.");
            // Subject and body are percent-encoded so spaces, ampersands and line breaks cannot
            // break the mailto query. The subject starts with the selected category's string form.
            var subject = Uri.EscapeDataString($"{ContactCategory.SelectedItem}: {ContactSubject.Text}");
            var body = Uri.EscapeDataString(ContactBody.Text);
            _ = await Windows.System.Launcher.LaunchUriAsync(new Uri($"mailto:{address.Address}?subject={subject}&body={body}"));
        });
    }
}
