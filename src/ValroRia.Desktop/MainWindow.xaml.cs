/*
 * Sets up the main window. The constructor binds the ShellViewModel, moves content into the title
 * bar, centres a default 1440×900 window clamped to the work area, selects the first menu item and
 * registers Ctrl shortcuts. The ready flag is set only after this setup, so OnNavigation ignores
 * earlier selection changes. Closing is intercepted: the close is cancelled, notes are flushed and
 * retried through a dialog, and the window closes for real only when no unsaved notes remain,
 * after its size has been saved.
 */
using ValroRia.Desktop.ViewModels;
using System;

namespace ValroRia.Desktop;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Becomes true at the end of the constructor; until then OnNavigation ignores selection
    /// events.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set just before the final Close call so that OnClosing lets that close go through.
    /// </summary>
    private bool closeReady;
    /// <summary>
    /// True while a close attempt is saving or showing its retry dialog, so a second close press is
    /// only cancelled and never opens a second dialog.
    /// </summary>
    private bool closing;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? moderationTimer;

    public ShellViewModel VM { get; }

    public MainWindow(ShellViewModel vm)
    {
        VM = vm;
        InitializeComponent();
        Root.DataContext = VM;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        var work = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
            AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
        var width = Math.Min(1440, work.Width);
        var height = Math.Min(900, work.Height);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            work.X + (work.Width - width) / 2,
            work.Y + (work.Height - height) / 2,
            width, height));
        Navigation.SelectedItem = Navigation.MenuItems[0];
        // Ctrl+F focuses the input of whichever of Notes, GitHub or Tools is visible, checked in
        // that order. On any other page it does nothing.
        AddShortcut(Windows.System.VirtualKey.F, () =>
        {
            if (NotesPage.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
            {
                NoteSearchBox.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
                return;
            }
            if (GitHubPage.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
            {
                GithubOwnerBox.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
                return;
            }
            if (ToolsPage.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
            {
                PackageUrlBox.Focus(Microsoft.UI.Xaml.FocusState.Keyboard);
            }
        });
        AddShortcut(Windows.System.VirtualKey.Number1, () => SelectNavigation(0));
        AddShortcut(Windows.System.VirtualKey.Number2, () => SelectNavigation(1));
        AddShortcut(Windows.System.VirtualKey.Number3, () => SelectNavigation(2));
        AddShortcut(Windows.System.VirtualKey.Number4, () => SelectNavigation(3));
        AddShortcut(Windows.System.VirtualKey.Number5, () => SelectNavigation(4));
        // Goes to the admin page only with CanManageRoles, because SelectNavigation does not check
        // it.
        AddShortcut(Windows.System.VirtualKey.Number6, () =>
        {
            if (VM.CanManageRoles) SelectNavigation(5);
        });
        AddShortcut(Windows.System.VirtualKey.Number7, () => SelectNavigation(6));
        AddShortcut(Windows.System.VirtualKey.Number8, () => SelectNavigation(7));
        AddShortcut((Windows.System.VirtualKey)188, () => ShowPage(SettingsPage));
        AddShortcut(Windows.System.VirtualKey.S, () =>
        {
            // Ctrl+S saves only while the Notes page is visible.
            if (NotesPage.Visibility == Microsoft.UI.Xaml.Visibility.Visible) VM.SaveNoteCommand.Execute(null);
        });
        ready = true;
        AppWindow.Closing += OnClosing;
    }

    /// <summary>
    /// Each shortcut is a Ctrl accelerator added to Root, so it works anywhere in the window.
    /// Setting Handled stops the key from reaching the focused control as well.
    /// </summary>
    private void AddShortcut(Windows.System.VirtualKey key, Action action)
    {
        var accelerator = new Microsoft.UI.Xaml.Input.KeyboardAccelerator
        {
            Key = key,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        };
        accelerator.Invoked += (_, e) =>
        {
            action();
            e.Handled = true;
        };
        Root.KeyboardAccelerators.Add(accelerator);
    }

    private async void OnClosing(Microsoft.UI.Windowing.AppWindow _, Microsoft.UI.Windowing.AppWindowClosingEventArgs e)
    {
        // The first close is always cancelled, because the notes flush is async and the event
        // cannot wait for it. The later programmatic Close passes here once closeReady is set.
        if (closeReady) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        moderationTimer?.Stop();
        await VM.FlushNotesAsync();
        // Keeps offering the retry dialog while notes stay unsaved and the user chooses retry.
        // Choosing to go back leaves the loop with notes still pending.
        while (VM.HasUnsavedNotes)
        {
            var retry = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Есть несохранённые заметки",
                Content = "Не удалось записать изменения. Повторите сохранение или вернитесь к редактору, чтобы экспортировать текст.",
                PrimaryButtonText = "Повторить сохранение",
                CloseButtonText = "Вернуться",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close
            };
            if (await retry.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) break;
            await VM.RetryFailedNotesAsync();
        }
        // With notes still unsaved the window stays open. Closing is reset so a later close starts
        // over, and the moderation timer resumes.
        if (VM.HasUnsavedNotes)
        {
            closing = false;
            moderationTimer?.Start();
        }
        else
        {
            // The size is saved before closeReady is set, so Close is reached only after that save
            // has finished.
            await VM.SaveWindowAsync(AppWindow.Size.Width, AppWindow.Size.Height);
            closeReady = true;
            Close();
        }
    }
}
