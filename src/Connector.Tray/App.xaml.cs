/*
 * Runs the connector as a tray application. OnStartup logs each step, starts an HTTP server,
 * handles an --export-logs run, and enforces a single instance with a named mutex. It then builds
 * the tray icon and its menu, and opens a window unless --minimized is passed. ShowMainWindow
 * picks a setup window or a dashboard from the saved device list, while the listener menu items
 * only change a flag in the saved config. OnExit disposes the icon and releases the mutex taken at
 * startup.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Connector.Shared.Models;
using Connector.Shared.Services;
using Connector.Shared.Utils;
using Connector.Tray.Helpers;
using Connector.Tray.Views;
using H.NotifyIcon;

namespace Connector.Tray
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created in OnStartup only after the single-instance check passes and null before that,
        /// which is why the exit paths dispose it through a null-conditional call.
        /// </summary>
        private TaskbarIcon? _trayIcon;
        /// <summary>
        /// Named mutex created in OnStartup and kept referenced for the app's lifetime, so the name
        /// stays held until OnExit releases and disposes it.
        /// </summary>
        private Mutex? _singleInstanceMutex;
        /// <summary>
        /// Log file under the machine-wide application data folder, so every user session writes to
        /// the same file; Log only appends to it and nothing here trims it.
        /// </summary>
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GalvoRo", "connector", "logs", "tray-startup.log");

        /// <summary>
        /// Assigned in OnStartup; if starting it throws, the error is only logged and startup
        /// carries on.
        /// </summary>
        private HttpServer? _httpServer;

        /// <summary>
        /// Appends one line stamped to the millisecond and creates the log folder on first use; any
        /// I/O failure is swallowed so logging can never abort startup or exit handling.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}\n");
            }
            catch
            {
                // Ignore logging errors
            }
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            Log($"=== OnStartup called ===");
            Log($"Arguments: {string.Join(", ", e.Args)}");

            // Wire up exception handlers
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            Log($"Exception handlers registered");

            try
            {
                Log($"Initializing directories...");
                Paths.EnsureDirectoriesExist();
                Log($"Directories initialized");

                // Start HTTP Server in Tray
                Log($"Starting HTTP Server...");
                // This runs before the --export-logs and single-instance checks, so a second
                // launch also attempts it; if Start throws, the exception is caught here and
                // startup proceeds.
                try 
                {
                    _httpServer = new HttpServer();
                    _httpServer.Start();
                    Log($"HTTP Server started");
                }
                catch (Exception httpEx)
                {
                    Log($"Failed to start HTTP Server (might be running in Service): {httpEx.Message}");
                    // Non-fatal, as Service might be running
                }

                // An export-only run exports and shuts down before the mutex is created, so it
                // works while another tray instance is running; OnExit then skips the mutex
                // because the field is still null.
                if (e.Args.Any(a => a.Equals("--export-logs", StringComparison.OrdinalIgnoreCase)))
                {
                    Log($"Export logs requested");
                    ExportLogs();
                    Shutdown();
                    return;
                }

                // Check for existing instance
                Log($"Checking for existing instance...");
                // With initiallyOwned true, this thread owns the mutex only when it is newly
                // created; if another process already holds the name, createdNew is false and this
                // instance shows a notice and shuts down.
                _singleInstanceMutex = new Mutex(true, "GalvoRoConnectorTrayApp", out bool createdNew);
                if (!createdNew)
                {
                    Log($"Another instance is already running");
                    System.Windows.MessageBox.Show("GalvoRo Connector is already running.", "Already Running", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    Shutdown();
                    return;
                }
                Log($"Single instance confirmed");

                // Create tray icon
                Log($"Creating tray icon...");
                _trayIcon = new TaskbarIcon()
                {
                    IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/icon.ico")),
                    ToolTipText = "GalvoRo Connector"
                };
                _trayIcon.ForceCreate(false);
                Log($"Tray icon created");

                // Create context menu
                Log($"Setting up context menu...");
                var contextMenu = new System.Windows.Controls.ContextMenu();
                
                var openMenuItem = new System.Windows.Controls.MenuItem() { Header = "Open" };
                openMenuItem.Click += (s, args) => ShowMainWindow();
                contextMenu.Items.Add(openMenuItem);

                var startMenuItem = new System.Windows.Controls.MenuItem() { Header = "Start Listening" };
                startMenuItem.Click += (s, args) => StartListener();
                contextMenu.Items.Add(startMenuItem);

                var stopMenuItem = new System.Windows.Controls.MenuItem() { Header = "Stop Listening" };
                stopMenuItem.Click += (s, args) => StopListener();
                contextMenu.Items.Add(stopMenuItem);

                contextMenu.Items.Add(new System.Windows.Controls.Separator());

                var exportMenuItem = new System.Windows.Controls.MenuItem() { Header = "Export Logs" };
                exportMenuItem.Click += (s, args) => ExportLogs();
                contextMenu.Items.Add(exportMenuItem);

                contextMenu.Items.Add(new System.Windows.Controls.Separator());

                var exitMenuItem = new System.Windows.Controls.MenuItem() { Header = "Exit" };
                // Disposes the icon before Shutdown so it leaves the notification area right away;
                // OnExit repeats the dispose through the same null-conditional call.
                exitMenuItem.Click += (s, args) =>
                {
                    _trayIcon?.Dispose();
                    Shutdown();
                };
                contextMenu.Items.Add(exitMenuItem);

                _trayIcon.ContextMenu = contextMenu;
                Log($"Context menu configured");

                // Handle double-click
                _trayIcon.TrayMouseDoubleClick += (s, args) => ShowMainWindow();
                Log($"Tray icon event handlers attached");

                // Show main window if not minimized
                var showWindow = !e.Args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));
                Log($"Minimized flag: {!showWindow}");
                
                if (showWindow)
                {
                    Log($"Calling ShowMainWindow...");
                    ShowMainWindow();
                    Log($"ShowMainWindow returned");
                }
                else
                {
                    Log($"Skipping window show (minimized mode)");
                }

                Log($"=== OnStartup completed successfully ===");
            }
            catch (Exception ex)
            {
                // Any failure from directory setup through window creation ends here: it is logged
                // with its stack, shown to the user, and the app shuts down, which goes through
                // OnExit for cleanup.
                Log($"EXCEPTION in OnStartup: {ex.GetType().Name}: {ex.Message}");
                Log($"Stack trace: {ex.StackTrace}");
                System.Windows.MessageBox.Show($"Failed to start application:\n\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}", "Startup Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// Raised for exceptions on any thread. ExceptionObject may not be an Exception, so every
        /// access uses the null-conditional operator and prints blank fields in that case. The
        /// handler only reports the error and cannot mark it handled.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            Log($"UNHANDLED EXCEPTION: {ex?.GetType().Name}: {ex?.Message}");
            Log($"Stack trace: {ex?.StackTrace}");
            System.Windows.MessageBox.Show($"Unhandled exception:\n\n{ex?.Message}\n\nStack Trace:\n{ex?.StackTrace}", "Critical Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log($"DISPATCHER EXCEPTION: {e.Exception.GetType().Name}: {e.Exception.Message}");
            Log($"Stack trace: {e.Exception.StackTrace}");
            System.Windows.MessageBox.Show($"UI thread exception:\n\n{e.Exception.Message}\n\nStack Trace:\n{e.Exception.StackTrace}", "Error",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher, and so the tray app, running
            // after the error box is dismissed.
            e.Handled = true;
        }

        /// <summary>
        /// Has three outcomes: re-show an existing dashboard, show setup when the saved config has
        /// no devices, or build a dashboard. On a first run with zero devices, the login window
        /// becomes MainWindow; once devices exist, the next call replaces it with a new dashboard.
        /// Errors are logged with inner exception details and shown, never rethrown.
        /// </summary>
        private void ShowMainWindow()
        {
            try
            {
                Log($"=== ShowMainWindow called ===");
                
                // The dashboard's Closing handler hides it instead of closing it, so here it can
                // be shown again, restored from minimized and focused without reloading the
                // config.
                if (System.Windows.Application.Current.MainWindow is DashboardWindow)
                {
                    Log($"Dashboard window exists, showing it");
                    System.Windows.Application.Current.MainWindow.Show();
                    System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Normal;
                    System.Windows.Application.Current.MainWindow.Activate();
                    return;
                }

                // If no devices configured, show Login/Setup window instead
                var config = ConfigStore.Load();
                if (config.Devices.Count == 0)
                {
                    Log("No devices configured, showing Login/Setup window");
                    // Reuses the login window when it is already MainWindow, so repeated Open
                    // clicks before setup do not stack several login windows.
                    var login = System.Windows.Application.Current.MainWindow as LoginWindow ?? new LoginWindow();
                    System.Windows.Application.Current.MainWindow = login;
                    login.Show();
                    login.Activate();
                    return;
                }

                Log("Devices found, showing dashboard");
                // Making the new dashboard MainWindow means later calls take the first branch and
                // reuse it.
                var newWindow = new DashboardWindow();
                System.Windows.Application.Current.MainWindow = newWindow;
                newWindow.Show();
                newWindow.Activate();

                Log($"=== ShowMainWindow completed successfully ===");
            }
            catch (Exception ex)
            {
                Log($"EXCEPTION in ShowMainWindow: {ex.GetType().Name}: {ex.Message}");
                Log($"Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Log($"Inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                    Log($"Inner stack trace: {ex.InnerException.StackTrace}");
                }
                System.Windows.MessageBox.Show($"Failed to show main window:\n\n{ex.Message}\n\nStack Trace:\n{ex.StackTrace}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Requires at least one configured device, then only saves RunListener as true and reports
        /// success; this method starts no listener itself.
        /// </summary>
        private void StartListener()
        {
            var config = ConfigStore.Load();
            if (config.Devices.Count == 0)
            {
                System.Windows.MessageBox.Show("No devices configured", "No Devices", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            config.RunListener = true;
            ConfigStore.Save(config);
            System.Windows.MessageBox.Show("Listener started", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Unlike StartListener it has no device check, so it clears the flag and saves even when
        /// no devices are configured.
        /// </summary>
        private void StopListener()
        {
            var config = ConfigStore.Load();
            config.RunListener = false;
            ConfigStore.Save(config);
            System.Windows.MessageBox.Show("Listener stopped", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// Writes a diagnostics zip to the current user's desktop, keeping only files modified in
        /// the last seven days; any failure is shown in a message box instead of propagating.
        /// </summary>
        private void ExportLogs()
        {
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var logsDir = Paths.LogsDir();
                var queueDir = Paths.QueueDir();
                var configPath = Paths.ConfigPath();

                var exported = Helpers.ExportLogs.Export(desktop, logsDir, queueDir, configPath, retentionDays: 7);
                System.Windows.MessageBox.Show($"Logs exported to:\n{exported}", "Success", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to export logs: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cleans up in two separate try blocks so a failure disposing the icon cannot stop the
        /// mutex from being released, then calls the base handler last.
        /// </summary>
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            Log($"=== OnExit called ===");
            try
            {
                _trayIcon?.Dispose();
                Log($"Tray icon disposed");
            }
            catch (Exception ex)
            {
                Log($"Error disposing tray icon: {ex.Message}");
            }

            try
            {
                if (_singleInstanceMutex != null)
                {
                    try
                    {
                        // ReleaseMutex throws ApplicationException when this thread does not own
                        // the mutex, for example when this instance lost the single-instance check
                        // and createdNew was false; that case is logged and cleanup continues.
                        _singleInstanceMutex.ReleaseMutex();
                        Log($"Mutex released");
                    }
                    catch (ApplicationException)
                    {
                        // Mutex was not owned, this is fine
                        Log($"Mutex was not owned (this is OK)");
                    }
                    _singleInstanceMutex.Dispose();
                    Log($"Mutex disposed");
                }
            }
            catch (Exception ex)
            {
                Log($"Error releasing/disposing mutex: {ex.Message}");
            }
            
            Log($"=== OnExit completed ===");
            base.OnExit(e);
        }
    }
}
