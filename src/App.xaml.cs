using System.Windows;
using Luma.Services;

namespace Luma;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // ImageMagick must be set up before the window decodes anything. The file association
        // passes the picture as the first argument.
        ImageService.Initialize();
        new MainWindow(e.Args.FirstOrDefault() ?? "").Show();
    }
}
