/*
 * Runs the update check before creating the main window, and exits early if the update step
 * reports true.
 */
using System.Windows;

namespace SyreMex.App;

public partial class App : System.Windows.Application
{
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // With explicit shutdown, any window shown during the update check can close without
        // ending the application.
        ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown;
        // Antes de arrancar se comprueba si hay una versión nueva.
        if(await AppUpdateWindow.TryUpdateBeforeStartAsync()) { Shutdown();return; }
        var main=new MainWindow();
        MainWindow=main;
        // Restored once the main window exists, so closing it ends the app.
        ShutdownMode=System.Windows.ShutdownMode.OnLastWindowClose;
        main.Show();
    }
}
