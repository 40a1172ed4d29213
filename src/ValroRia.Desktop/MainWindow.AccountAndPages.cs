/*
 * Click handlers for account, session, tool-package, avatar and restore actions in the main
 * window. Most handlers build a ContentDialog in code and call the matching ShellViewModel method
 * only when the primary button is chosen. Dialog inputs are read after ShowAsync returns, and
 * password boxes are cleared once the dialog and any view-model call have finished. File pickers
 * are tied to this window's handle before they are shown, and their failures become a status
 * message instead of escaping the async void handler.
 */
using ValroRia.Desktop.ViewModels;
using System;
using Windows.ApplicationModel.DataTransfer;

namespace ValroRia.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Builds three password boxes (current, new, confirmation), each capped at 256 characters with
    /// peek reveal. Nothing here checks the 8–256 range named in the header or that the two new
    /// entries match. All three values go to ChangePasswordAsync as typed, and only when the
    /// primary button is chosen.
    /// </summary>
    private async void ChangePassword(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var oldPassword = new Microsoft.UI.Xaml.Controls.PasswordBox { Header = "Текущий пароль", MaxLength = 256, PasswordRevealMode = Microsoft.UI.Xaml.Controls.PasswordRevealMode.Peek };
        var newPassword = new Microsoft.UI.Xaml.Controls.PasswordBox { Header = "Новый пароль · 8–256 символов", MaxLength = 256, PasswordRevealMode = Microsoft.UI.Xaml.Controls.PasswordRevealMode.Peek };
        var repeat = new Microsoft.UI.Xaml.Controls.PasswordBox { Header = "Подтверждение нового пароля", MaxLength = 256, PasswordRevealMode = Microsoft.UI.Xaml.Controls.PasswordRevealMode.Peek };
        var content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        content.Children.Add(oldPassword); content.Children.Add(newPassword); content.Children.Add(repeat);
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Все действующие сессии будут отозваны.", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        // XamlRoot has to come from Root so the dialog can be shown in this desktop window. Close
        // is the default button, so pressing Enter cancels instead of submitting; the other
        // dialogs in this file use the same setup.
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { XamlRoot = Root.XamlRoot, Title = "Изменить пароль", Content = content, PrimaryButtonText = "Изменить", CloseButtonText = "Отмена", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            await VM.ChangePasswordAsync(oldPassword.Password, newPassword.Password, repeat.Password);
        }
        // Clears the boxes so the typed passwords do not stay in the controls. This also runs on
        // cancel, but it does not run if ChangePasswordAsync throws.
        oldPassword.Password = ""; newPassword.Password = ""; repeat.Password = "";
    }

    /// <summary>
    /// Asks only for the current password. ChangeEmailAsync receives just that value, so the new
    /// address is not collected in this dialog. The text explains that the old address stays valid
    /// until the link sent to the new one is confirmed.
    /// </summary>
    private async void ChangeEmail(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var password = new Microsoft.UI.Xaml.Controls.PasswordBox { Header = "Текущий пароль", MaxLength = 256 };
        var content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Ссылка подтверждения будет отправлена на новый email. До подтверждения старый адрес остаётся действующим.", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        content.Children.Add(password);
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { XamlRoot = Root.XamlRoot, Title = "Изменить email", Content = content, PrimaryButtonText = "Отправить подтверждение", CloseButtonText = "Отмена", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) await VM.ChangeEmailAsync(password.Password);
        password.Password = "";
    }

    /// <summary>
    /// Requires the current password and a typed confirmation. The text box is capped at 6
    /// characters, the length of DELETE, and its text is passed to DeleteAccountAsync as typed,
    /// with no comparison here.
    /// </summary>
    private async void DeleteAccount(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var password = new Microsoft.UI.Xaml.Controls.PasswordBox { Header = "Текущий пароль", MaxLength = 256 };
        var confirmation = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Введите DELETE для подтверждения", MaxLength = 6 };
        var content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Серверный аккаунт и все сессии будут удалены без возможности восстановления. Локальные заметки останутся на устройстве.", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        content.Children.Add(password); content.Children.Add(confirmation);
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { XamlRoot = Root.XamlRoot, Title = "Удаление аккаунта", Content = content, PrimaryButtonText = "Удалить аккаунт", CloseButtonText = "Отмена", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) await VM.DeleteAccountAsync(password.Password, confirmation.Text);
        // Only the password box is cleared. The confirmation box keeps its text, but both controls
        // belong to this call alone.
        password.Password = "";
    }

    private async void RevokeSession(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Nothing happens when no session is selected. The warning depends on IsCurrent: revoking
        // the current session signs this app out, while revoking any other makes that device sign
        // in again.
        if (VM.SelectedSession is null) return;
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { XamlRoot = Root.XamlRoot, Title = "Отозвать выбранную сессию?", Content = VM.SelectedSession.IsCurrent ? "Вы выйдете из текущего аккаунта." : "Устройство с этой сессией должно будет войти снова.", PrimaryButtonText = "Отозвать", CloseButtonText = "Отмена", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) await VM.RevokeSelectedSessionAsync();
    }

    private async void RevokeAllSessions(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Always asks first, because the warning says the current session is included and a new
        // sign-in will be needed.
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { XamlRoot = Root.XamlRoot, Title = "Выйти на всех устройствах?", Content = "Включая текущую сессию. Для продолжения потребуется новый вход.", PrimaryButtonText = "Выйти везде", CloseButtonText = "Отмена", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) await VM.RevokeAllSessionsAsync();
    }

    private async void ImportToolZip(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The messages of InvalidDataException and ArgumentException are shown to the user as they
        // are. Any other failure, including a picker error, becomes a generic status.
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads };
            picker.FileTypeFilter.Add(".zip");
            // Desktop WinUI pickers need the owning window handle before they are used; without
            // it, showing the picker fails.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            if (file is not null) await VM.ImportToolArchiveAsync(file.Path);
        }
        catch (Exception exception) { VM.Status = exception is System.IO.InvalidDataException or ArgumentException ? exception.Message : "Не удалось добавить ZIP-файл."; }
    }

    private async void RunLinuxTool(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The package, entry file and WSL distribution are required. IsNullOrWhiteSpace makes
        // blank strings count as missing, while the runtime is only displayed and not checked.
        if (VM.SelectedImportedPackage is null || string.IsNullOrWhiteSpace(VM.SelectedLinuxEntryFile) || string.IsNullOrWhiteSpace(VM.SelectedLinuxDistro))
        {
            VM.Status = "Выберите пакет, дистрибутив WSL и файл запуска.";
            return;
        }
        // The dialog lists the package, file, distribution and runtime. It warns that the chosen
        // code runs in WSL for up to 90 seconds with the Linux user's rights, network access and
        // access to Windows files. RunSelectedLinuxToolAsync starts only after explicit
        // confirmation.
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { XamlRoot = Root.XamlRoot, Title = "Запустить Linux-инструмент?", Content = $"Пакет: {VM.SelectedImportedPackage.Name}\nФайл: {VM.SelectedLinuxEntryFile}\nДистрибутив: {VM.SelectedLinuxDistro}\nСреда: {VM.SelectedLinuxRuntime}\n\nБудет выполнен выбранный код из ZIP в WSL до 90 секунд. Он работает с правами текущего Linux-пользователя, может обращаться в интернет и к доступным ему файлам Windows. Запускайте только проверенный код для целей, на которые у вас есть разрешение.", PrimaryButtonText = "Запустить", CloseButtonText = "Отмена", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) await VM.RunSelectedLinuxToolAsync();
    }

    private async void ChooseAvatar(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Every exception shows the same message, which names PNG or JPG up to 10 MB; this handler
        // itself checks neither format nor size.
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary };
            picker.FileTypeFilter.Add(".png"); picker.FileTypeFilter.Add(".jpg"); picker.FileTypeFilter.Add(".jpeg");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            // The StorageFile itself is handed on, not its path as in the ZIP import.
            if (file is not null) await VM.SaveProfileAvatarAsync(file);
        }
        catch (Exception) { VM.Status = "Не удалось загрузить изображение. Выберите PNG или JPG до 10 МБ."; }
    }

    private async void RemoveAvatar(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Asks before RemoveProfileAvatarAsync; the warning speaks only of the local copy on this
        // computer.
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { XamlRoot = Root.XamlRoot, Title = "Удалить аватар?", Content = "Локальная копия аватара будет удалена с этого компьютера.", PrimaryButtonText = "Удалить", CloseButtonText = "Отмена", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
        if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) await VM.RemoveProfileAvatarAsync();
    }

    private async void Restore(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Any exception from the picker, the dialog or RestoreAsync ends in a status saying the
        // original database is kept.
        try
        {
            var path = await PickOpen(".db");
            // A cancelled picker returns null, so the handler ends here without showing the
            // dialog.
            if (path is null) return;
            // Asks before replacing data, because the restore overwrites the current notes and
            // settings; the dialog says a separate copy of the current database is saved first.
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog { XamlRoot = Root.XamlRoot, Title = "Восстановить резервную копию?", Content = "Текущие заметки и настройки будут заменены. Перед заменой приложение сохранит отдельную копию текущей базы.", PrimaryButtonText = "Восстановить", CloseButtonText = "Отмена", DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close };
            if (await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) await VM.RestoreAsync(path);
        }
        catch (Exception) { VM.Status = "Не удалось восстановить данные. Исходная база сохранена."; }
    }
}
