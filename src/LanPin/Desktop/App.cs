/*
 * Starts the app in one of four modes picked by the first command-line argument, with the second
 * argument as an optional output folder. "--self-test" runs the tests without a window. Every
 * other mode builds the main window and waits for it to load: "--smoke-check" writes a pass note,
 * "--ui-check" runs UI checks against a separate profile folder, and anything else stays running.
 * Failures are appended to a per-mode text file.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace LanPin.Desktop;

public partial class App : Application
{
    private MainWindow? window;

    public App()
    {
        // Logs any unhandled exception to the ui-check folder or to LocalAppData\LanPin. Errors
        // while logging are swallowed so the handler itself never throws.
        UnhandledException += (_, e) =>
        {
            try
            {
                var args = Environment.GetCommandLineArgs();
                var root = args.ElementAtOrDefault(1) == "--ui-check"
                    ? Path.GetFullPath(args.ElementAtOrDefault(2) ?? "ui-check")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanPin");
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "unhandled-error.txt"), e.Exception.ToString());
            }
            catch { }
        };
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var commandLine = Environment.GetCommandLineArgs();
        var mode = commandLine.ElementAtOrDefault(1) ?? "";
        var output = commandLine.ElementAtOrDefault(2);
        try
        {
            // Self-test runs on the thread pool and exits before any window exists.
            if (mode == "--self-test") { await Task.Run(SelfTest.Run); Exit(); return; }
            // In UI-check mode, appearance settings live under "<output>\profile", so the checks
            // never read or overwrite the user's real settings; null falls back to the store's
            // default folder.
            var appearanceRoot = mode == "--ui-check"
                ? Path.Combine(Path.GetFullPath(output ?? "ui-check"), "profile")
                : null;
            window = new MainWindow(new AppearanceStore(appearanceRoot), mode == "--ui-check");
            window.Activate();
            // Smoke and UI checks need the loaded window, so both wait here before acting.
            await window.Loaded;
            if (mode == "--smoke-check")
            {
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "smoke-result.txt"), "PASS WinUI 3 native window loaded\n" + typeof(Microsoft.UI.Xaml.Window).Assembly.FullName);
                Exit();
                return;
            }
            if (mode == "--ui-check")
            {
                await UiChecks.Run(window, output ?? "ui-check");
                Exit();
            }
        }
        catch (Exception exception)
        {
            var root = mode == "--ui-check"
                ? Path.GetFullPath(output ?? "ui-check")
                : mode == "--self-test"
                    ? AppContext.BaseDirectory
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanPin");
            Directory.CreateDirectory(root);
            var fileName = mode == "--ui-check"
                ? "ui-check-result.txt"
                : mode == "--self-test"
                    ? "self-test-result.txt"
                    : "last-startup-error.txt";
            File.AppendAllText(Path.Combine(root, fileName), "\nFAIL\n" + exception);
            Environment.ExitCode = 1;
            Exit();
        }
    }
}
