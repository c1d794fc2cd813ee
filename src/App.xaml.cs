/*
 * Holds the shell passed to its constructor and returns it as the root page of every window the
 * platform asks for.
 */
namespace qrvCAT;

/// <summary>
/// Top-level MAUI Application. Theme resources and styles are declared in App.xaml.
/// </summary>
public partial class App : Application
{
    private readonly AppShell _shell;

    public App(AppShell shell)
    {
        InitializeComponent();
        // Stored so CreateWindow can give this same instance to the window.
        _shell = shell;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window((Page)_shell)
        {
            Title = "qrvCAT",
            Width = 400,
            Height = 700,
        };
    }
}
