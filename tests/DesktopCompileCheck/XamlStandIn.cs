// Stands in for what WinUI's XAML compiler generates from App.xaml and MainWindow.xaml, which it
// can't do on Linux: InitializeComponent and a field for each x:Name.
using Microsoft.UI.Xaml.Controls;

namespace ValroRia.Desktop;

public partial class App { private void InitializeComponent() { } }

public sealed partial class MainWindow
{
    private Grid Root = null!, TitleBar = null!;
    private NavigationView Navigation = null!;
    private PasswordBox RestrictionPassword = null!, LoginPassword = null!, RegisterPassword = null!, Confirmation = null!;
    private Border ContextPanel = null!;
    private StackPanel ToolsPage = null!, GeneratorPage = null!, NotesPage = null!, PlansPage = null!, ProfilePage = null!,
        LoginPage = null!, RegisterPage = null!, AdminPage = null!, ContactsPage = null!, GitHubPage = null!, SettingsPage = null!;
    private TextBox PackageUrlBox = null!, NoteSearchBox = null!, ContactSubject = null!, ContactBody = null!, GithubOwnerBox = null!;
    private CheckBox Terms = null!;
    private ComboBox ContactCategory = null!;
    private void InitializeComponent() { }
}
