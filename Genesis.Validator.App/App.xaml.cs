using System.IO;
using System.Windows;

namespace Genesis.Validator.App;

public partial class App : Application
{
    /// <summary>
    /// Opens the window, then hands over a building given on the command line: a folder as the only
    /// argument, or <c>--package &lt;folder&gt;</c> for a package supplied by Genesis Studio.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow(true);
        MainWindow = window;
        window.Show();

        var args = e.Args;
        try
        {
            if (args.Length == 2 && args[0] == "--package")
            {
                window.ApplyStudioPackageHandoff(args[1]);
            }
            else if (args.Length == 1 && args[0] != "--package")
            {
                window.SelectHandedOverBuilding(args[0]);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            MessageBox.Show(window, "Could not open the handed-over building: " + ex.Message,
                "Genesis Validator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
