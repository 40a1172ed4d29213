/*
 * Drives startup and page switching for the main window. OnLoaded initialises the view model,
 * restores the saved size and page, starts a 30-second moderation poll, may show a one-time
 * welcome, and then restores the account. Menu clicks, shortcuts and the restore path all end in
 * ShowPage. ShowPage records the page name in LastPage, makes only that panel visible and plays a
 * short entrance animation. SelectNavigation maps menu positions to panels, and OnNavigation maps
 * item Tag strings to the same panels.
 */
using ValroRia.Core.Models;
using ValroRia.Infrastructure.Networking;
using ValroRia.Desktop.ViewModels;
using System;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.ViewManagement;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Hosting;

namespace ValroRia.Desktop;

public partial class MainWindow
{
    private async void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // InitializeAsync is awaited first so that RestoreWindowAndPage and UpdateContext read
        // settings that are already loaded.
        await VM.InitializeAsync();
        RestoreWindowAndPage();
        UpdateContext();
        // The Linux runtime refresh is not awaited, so startup continues while it runs.
        _ = VM.RefreshLinuxRuntimeAsync();
        // The timer runs on this window's dispatcher queue, so each 30-second tick starts
        // PollModerationStatusAsync on the UI thread. OnClosing stops the timer, and restarts it
        // if the close is abandoned.
        moderationTimer = DispatcherQueue.CreateTimer();
        moderationTimer.Interval = TimeSpan.FromSeconds(30);
        moderationTimer.Tick += (_, _) => _ = VM.PollModerationStatusAsync();
        moderationTimer.Start();
        // The welcome dialog has only a close button, so any way of dismissing it leads on to
        // CompleteWelcomeAsync, run through Guard.
        if (VM.NeedsWelcome)
        {
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            { XamlRoot = Root.XamlRoot, Title = "Добро пожаловать в ValroRia",
              Content = "Конвертеры, генератор, анализатор и заметки работают локально. Для аккаунта настройте HTTPS-адрес backend. Ваши тексты и пароли не отправляются на сервер.",
              CloseButtonText = "Начать работу" };
            await dialog.ShowAsync();
            await VM.Guard(VM.CompleteWelcomeAsync);
        }
        // Account restore starts only after the welcome step and is not awaited.
        _ = VM.RestoreAccountAsync();
    }

    /// <summary>
    /// Out-of-range indices are ignored; 0 and any unmapped index show ToolsPage. Index 5 shows
    /// AdminPage without checking CanManageRoles. Its callers, the Ctrl+6 shortcut and
    /// RestoreWindowAndPage, check that flag first.
    /// </summary>
    private void SelectNavigation(int index)
    {
        if (index < 0 || index >= Navigation.MenuItems.Count) return;
        Navigation.SelectedItem = Navigation.MenuItems[index];
        ShowPage(index switch
        {
            1 => PlansPage,
            2 => ProfilePage,
            3 => ContactsPage,
            4 => GitHubPage,
            5 => AdminPage,
            6 => LoginPage,
            7 => RegisterPage,
            _ => ToolsPage
        });
    }

    private void OnNavigationInvoked(Microsoft.UI.Xaml.Controls.NavigationView sender, Microsoft.UI.Xaml.Controls.NavigationViewItemInvokedEventArgs e)
    {
        // Settings has no menu index, so it is shown directly. Other items are found by their
        // position in MenuItems and sent through SelectNavigation, and an item that is not found
        // gives -1 and is ignored.
        if (e.IsSettingsInvoked) { ShowPage(SettingsPage); return; }
        if (e.InvokedItemContainer is Microsoft.UI.Xaml.Controls.NavigationViewItem item)
        {
            var index = Navigation.MenuItems.IndexOf(item);
            if (index >= 0) SelectNavigation(index);
        }
    }

    private void OnNavigation(Microsoft.UI.Xaml.Controls.NavigationView sender, Microsoft.UI.Xaml.Controls.NavigationViewSelectionChangedEventArgs e)
    {
        // Skipped until the constructor sets ready, so selection changes during setup do not
        // switch pages. An admin Tag without CanManageRoles, an unknown Tag or no selected item
        // all fall back to ToolsPage.
        if (!ready) return;
        ShowPage(e.IsSettingsSelected ? SettingsPage :
            ((e.SelectedItem as Microsoft.UI.Xaml.Controls.NavigationViewItem)?.Tag as string) switch
            {
                "plans" => PlansPage,
                "profile" => ProfilePage,
                "contacts" => ContactsPage,
                "github" => GitHubPage,
                "admin" when VM.CanManageRoles => AdminPage,
                "login" => LoginPage,
                "register" => RegisterPage,
                _ => ToolsPage
            });
    }

    private void ShowPage(Microsoft.UI.Xaml.Controls.StackPanel page)
    {
        // Stores the name that RestoreWindowAndPage maps back to a page on the next start. Any
        // panel missing from this chain is saved as tools.
        VM.LastPage = page == NotesPage ? "notes" : page == GeneratorPage ? "generator" : page == PlansPage ? "plans" : page == ProfilePage ? "profile"
            : page == ContactsPage ? "contacts" : page == GitHubPage ? "github" : page == AdminPage ? "admin" : page == LoginPage ? "login"
            : page == RegisterPage ? "register" : page == SettingsPage ? "settings" : "tools";
        // Every page panel is listed here so exactly one is visible after each switch. A new page
        // panel has to be added both here and to the LastPage chain.
        foreach (var panel in new[] { ToolsPage, GeneratorPage, NotesPage, PlansPage, ProfilePage, AdminPage, LoginPage, RegisterPage,
            ContactsPage, GitHubPage, SettingsPage })
        {
            panel.Visibility = panel == page ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        AnimatePageEntrance(page);
    }

    private void AnimatePageEntrance(Microsoft.UI.Xaml.Controls.StackPanel page)
    {
        var visual = ElementCompositionPreview.GetElementVisual(page);
        // Stops any running fade or slide so that a quick second switch starts cleanly.
        visual.StopAnimation("Opacity");
        visual.StopAnimation("Offset");
        var settings = new UISettings();
        // When the app's reduced-motion setting or the system animation setting turns motion off,
        // opacity is forced to 1. This keeps a page whose fade was just stopped from staying
        // partly transparent.
        if (VM.ReducedMotion || !settings.AnimationsEnabled)
        {
            visual.Opacity = 1;
            return;
        }
        var compositor = visual.Compositor;
        var opacity = compositor.CreateScalarKeyFrameAnimation();
        opacity.InsertKeyFrame(0, 0);
        opacity.InsertKeyFrame(1, 1);
        opacity.Duration = TimeSpan.FromMilliseconds(190);
        visual.StartAnimation("Opacity", opacity);
        var slide = compositor.CreateVector3KeyFrameAnimation();
        var start = page.ActualOffset;
        // The page fades in over 190 ms and slides 10 px in from the right over 230 ms, ending at
        // its layout offset, which a stopped slide does not displace.
        slide.InsertKeyFrame(0, start + new Vector3(10, 0, 0));
        slide.InsertKeyFrame(1, start);
        slide.Duration = TimeSpan.FromMilliseconds(230);
        visual.StartAnimation("Offset", slide);
    }
}
