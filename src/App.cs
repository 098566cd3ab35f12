/*
 * Starts the client in one of four modes chosen by command-line arguments. An --apply-update pair
 * runs the updater's install step and exits at once, with no window and no single-instance check.
 * Otherwise a session-local named mutex allows one client per session, and unhandled dispatcher
 * exceptions become a generic message. Then a self-test window, an acceptance window or the normal
 * main window is shown. The mutex handle is held until OnExit.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
namespace EVRALIX;

public partial class App : Application
{
    private Mutex? instance;
    protected override void OnStartup(StartupEventArgs e)
    {
        // The install step runs before this process takes the mutex, because Apply creates the
        // same mutex itself to confirm that no client is still running.
        if (e.Args.Length == 2 && e.Args[0] == "--apply-update")
        {
            ClientUpdater.Apply(e.Args[1]);
            Shutdown();
            return;
        }
        base.OnStartup(e);
        // created is false when another process in this session already holds the name, so a
        // second launch only shows the message and exits.
        instance = new Mutex(true, @"Local\EVRALIX-Windows-Client", out bool created);
        if (!created)
        {
            MessageBox.Show("EVRALIX 已经在运行，请切换到现有窗口。", "EVRALIX");
            Shutdown();
            return;
        }
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show("操作未完成，请重试。若问题持续，请重启客户端。", "EVRALIX");
            // Marking the exception handled keeps the application running after the message
            // instead of terminating.
            args.Handled = true;
        };
        if (e.Args.Length == 2 && e.Args[0] == "--self-test")
        {
            var window = new MainWindow(true);
            window.Show();
            // Rendering is queued at ApplicationIdle so the window has been shown first. Any
            // exception becomes a FAIL record in the given folder, and the finally block closes
            // the window and shuts down in every case.
            Dispatcher.InvokeAsync(() =>
            {
                try { window.RenderSelfTest(e.Args[1]); }
                catch (Exception exception)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    File.WriteAllText(Path.Combine(e.Args[1], "windows-ui-test.json"), JsonSerializer.Serialize(new { result = "FAIL", exception = exception.GetType().Name, message = exception.Message }));
                }
                finally { window.Close(); Shutdown(); }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return;
        }
        new MainWindow(false, e.Args.Length == 2 && e.Args[0] == "--acceptance" ? e.Args[1] : null).Show();
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // Closing the handle lets the name be created fresh by a later client or by a pending
        // Apply.
        instance?.Dispose();
        base.OnExit(e);
    }
}
