/*
 * Keeps the program to one running copy per session. Startup takes a named system mutex, and a
 * second launch that finds the mutex already created shows a notice and shuts down before the base
 * startup runs.
 */
namespace VelvoLia;

public partial class App
{
    private System.Threading.Mutex? _singleInstance;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        _singleInstance = new System.Threading.Mutex(
            initiallyOwned: true,
            name: @"EVTERIX-ScriptBar-SingleInstance",
            out var createdNew);
        // createdNew is false when another process already made a mutex under this name.
        if (!createdNew)
        {
            System.Windows.MessageBox.Show(
                "EVTERIX ScriptBar đang chạy ở khay hệ thống.",
                "EVTERIX ScriptBar",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
