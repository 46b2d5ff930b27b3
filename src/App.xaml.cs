using Microsoft.UI.Xaml;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelreTro;

public partial class App : Application
{
    /// <summary>Native message box so failures are visible without a window.</summary>
    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    private Window? _window;
    private Mutex? _single;

    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        RegisterStartup();

        // ONE instance only. A named per-session mutex is the whole enforcement: a second
        // launch finds it held, says so, and exits before building any UI.
        try
        {
            // The Local\ prefix scopes the mutex to this logon session, so other users on the same
            // machine can each run one copy. The field keeps the mutex referenced for the life of
            // the app.
            _single = new Mutex(true, @"Local\WelreTro", out bool firstInstance);
            if (!firstInstance)
            {
                MessageBoxW(
                    nint.Zero,
                    "Pririno QB Agent is already running. Right-click that tray icon, choose Exit, then start this one.",
                    "Pririno QB Agent", 0x40);
                // Exits before MainWindow exists, so a second copy never opens its own server
                // connection.
                Environment.Exit(0);
                return;
            }
        }
        catch (AbandonedMutexException)
        {
            // The previous instance died without releasing the mutex (hard kill,
            // crash). This launch owns it now - continue as the single instance.
        }

        // Reached both by a normal first launch and after taking over an abandoned mutex, which is
        // owned either way.
        _window = new MainWindow();
        _window.Activate();
    }

    /// <summary>
    /// Registers launch-at-login through the HKCU Run entry and removes the Startup-folder
    /// shortcuts left by older builds. Runs on every launch, so the entry follows the exe
    /// even when it moved or was renamed.
    /// </summary>
    private static void RegisterStartup()
    {
        // Quoted below because the path may contain spaces; a null or blank path skips
        // registration entirely.
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath)) return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            key?.SetValue("Pririno QB Agent", $"\"{exePath}\"");

            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Removes old Startup-folder shortcuts so the app isn't launched twice at login
            // alongside the Run entry.
            foreach (string stale in new[] { "Pririno QB Agent.lnk", "Pririno QB Web Connector.lnk" })
            {
                string path = System.IO.Path.Combine(startup, stale);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
        }
        catch { /* launch-at-login is best-effort - the app must start regardless */ }
    }
}
