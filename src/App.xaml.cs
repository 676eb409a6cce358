/*
 * Keeps one instance per Windows session via a named event: a later launch signals the event and
 * exits, and the first instance shows its main window each time the signal arrives. The first
 * instance creates the window, registers a thread-pool wait on the event and starts the window,
 * passing whether "--tray" was given. OnExit unregisters the wait and disposes the event.
 */
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace MiviVel;

/// <summary>
/// Kullanıcı arayüzü için Uygulama etkileşimlerini içerir.
/// </summary>
public partial class App : Application
{
    EventWaitHandle? activation;
    RegisteredWaitHandle? wait;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Local\ scopes the name to the current session; created is false when another instance
        // already owns the event.
        this.activation = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MiviVel.Activate", out var created);
        if (!created)
        {
            this.activation.Set();
            this.Shutdown();
            return;
        }
        try
        {
            var window = new MainWindow();
            this.MainWindow = window;
            // The wait callback runs on a thread-pool thread, so showing the window is marshalled
            // to the dispatcher; false keeps the wait registered for repeated signals.
            this.wait = ThreadPool.RegisterWaitForSingleObject(this.activation, (_, _) =>
                this.Dispatcher.BeginInvoke(window.ShowHost), null, Timeout.Infinite, false);
            window.Begin(e.Args.Contains("--tray"));
        }
        catch (System.Exception exception)
        {
            MessageBox.Show("MiviVel açılamadı. " + exception.Message,
                "MiviVel", MessageBoxButton.OK, MessageBoxImage.Error);
            // Startup failures are shown to the user and end the process with exit code 1.
            this.Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        this.wait?.Unregister(null);
        this.activation?.Dispose();
        base.OnExit(e);
    }
}
