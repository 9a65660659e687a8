/*
 * Starts the WPF installer. It resets a diagnostic log in the temp folder, hooks the global error
 * handlers and merges the base theme, then loads and validates the embedded brand.json. An
 * updater-mode elevated registration run skips everything else and exits with the update
 * pipeline's result. Otherwise a SingleInstanceGuard named from the assembly name and brand mode
 * must be acquired before anything is shown. Updater mode opens UpdaterWindow; install and
 * uninstall open MainWindow, and install may first clean up an earlier installation after a yes/no
 * prompt. OnExit releases the guard and the DI container.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrandInstaller.Configuration;
using BrandInstaller.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace BrandInstaller;

public partial class App : Application
{
    /// <summary>
    /// Stays null when startup ends before the single-instance check (invalid config or elevated
    /// run), so OnExit disposes it through a null-conditional call.
    /// </summary>
    private SingleInstanceGuard? _guard;
    /// <summary>
    /// Assigned by one of the two DependencyInjection.Configure calls, the elevated run's call with
    /// its own log name or the normal one, and disposed in OnExit when the built provider is
    /// disposable.
    /// </summary>
    private IServiceProvider? _serviceProvider;

    /// <summary>
    /// Shared by every Diag call and the startup write, so each run's trace ends up in one
    /// temp-folder file.
    /// </summary>
    private static readonly string DiagLog = Path.Combine(
        Path.GetTempPath(), "BrandInstaller_diag.txt");

    private static void Diag(string msg)
    {
        // Any write failure is swallowed, so logging cannot throw from inside the exception
        // handlers that call it.
        try { File.AppendAllText(DiagLog, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n"); } catch { }
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Overwrites rather than appends, so the file only holds the current session; later Diag
        // calls append to it.
        File.WriteAllText(DiagLog, $"[{DateTime.Now:HH:mm:ss.fff}] === Startup event fired ===\n");
        // Global exception handler — prevents silent crashes
        DispatcherUnhandledException += (_, args) =>
        {
            Diag($"DISPATCHER EXCEPTION: {args.Exception}");
            MessageBox.Show($"Unhandled UI error:\n\n{args.Exception.GetType().Name}: {args.Exception.Message}\n\n{args.Exception.StackTrace}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled stops WPF from tearing the process down immediately;
            // Shutdown(3) then ends it with exit code 3 once the dialog is dismissed.
            args.Handled = true;
            Shutdown(3);
        };

        // Catches exceptions from non-UI threads too; this handler only logs and shows a dialog,
        // and the runtime still terminates the process afterwards.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            Diag($"APPDOMAIN EXCEPTION: {ex}");
            MessageBox.Show($"Fatal error:\n\n{ex?.GetType().Name}: {ex?.Message}\n\n{ex?.StackTrace}",
                "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // Load theme FIRST so all FindResource calls in StartupCore work
        try
        {
            Diag("Loading theme...");
            var theme = new ResourceDictionary
            {
                Source = new Uri("/Themes/BaseTheme.xaml", UriKind.Relative)
            };
            Resources.MergedDictionaries.Add(theme);
            Diag("Theme loaded OK");
        }
        catch (Exception ex)
        {
            // A theme failure is only logged; startup carries on without the base dictionary.
            Diag($"Theme load FAILED: {ex.Message}");
        }

        try
        {
            // Exit codes from this path: 1 for invalid brand config, 2 for any exception escaping
            // StartupCore, 3 for a later unhandled UI exception.
            StartupCore(e);
        }
        catch (Exception ex)
        {
            Diag($"STARTUP CRASH: {ex}");
            MessageBox.Show($"Installer failed to start:\n\n{ex.GetType().Name}: {ex.Message}\n\n{ex.StackTrace}",
                "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
        }
    }

    private void StartupCore(StartupEventArgs e)
    {
        Diag("StartupCore begin");
        // Load brand config
        var brandConfig = LoadBrandConfig();
        Diag($"Config loaded: mode={brandConfig.Mode}, app={brandConfig.Application.DisplayName}");

        // Validate at startup
        var validationErrors = BrandConfigValidator.Validate(brandConfig);
        // Every validation message is shown, one per line, and the app exits with code 1 before
        // any mutex is taken or window created.
        if (validationErrors.Count > 0)
        {
            MessageBox.Show(
                "Invalid brand configuration:\n" + string.Join("\n", validationErrors),
                "Configuration Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        var args = e.Args;
        // Parsed once and used twice: for the elevated-run check below and for the optional wait
        // PID passed to ShowUpdaterWindow.
        var updaterArgs = UpdaterArguments.Parse(args);

        // Elevated shell-extension registration run: skip the single-instance mutex
        // and wizard entirely, register, and exit.
        if (brandConfig.IsUpdaterMode && updaterArgs.IsElevatedRegistrationRun)
        {
            Diag("Elevated registration run for " + updaterArgs.RegisterShellExtensionFor);
            // The elevated run gets its own DI container logging to a separate file, then exits
            // without touching the mutex or the UI.
            _serviceProvider = DependencyInjection.Configure(brandConfig, "update-elevated.log");
            var pipeline = _serviceProvider.GetRequiredService<BrandInstaller.Services.Interfaces.IUpdatePipeline>();
            // Task.Run moves the async registration onto a thread-pool thread, so its awaits do
            // not try to resume on the UI thread that GetResult is blocking; the integer it
            // returns becomes the process exit code.
            int exitCode = Task.Run(
                () => pipeline.RegisterElevatedAsync(
                    updaterArgs.RegisterShellExtensionFor!, CancellationToken.None))
                .GetAwaiter().GetResult();
            Shutdown(exitCode);
            return;
        }

        // Single instance
        Diag("Acquiring mutex...");
        _guard = new SingleInstanceGuard(SingleInstanceGuard.NameFor(brandConfig.Application.AssemblyName, brandConfig.Mode));
        // If another process already holds the named guard, the user is warned and the app exits
        // with the AlreadyRunning code.
        if (!_guard.TryAcquire())
        {
            MessageBox.Show(
                "Another instance is already running.",
                brandConfig.Application.DisplayName,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown((int)ExitCodes.AlreadyRunning);
            return;
        }

        // Determine mode
        var mode = args.Any(a => a.Equals("uninstall", StringComparison.OrdinalIgnoreCase))
            ? InstallerMode.Uninstall
            : brandConfig.IsUpdaterMode
                ? InstallerMode.Updater
                : InstallerMode.Install;

        // Apply theme colors from brand config
        ApplyBrandTheme(brandConfig);

        // Set banner logo from embedded resource (only when image exists)
        var logoImage = LoadEmbeddedImage("logo.png");
        // BrandLogo is only overwritten when a resource ending in logo.png exists; otherwise
        // whatever value already sits under that key stays.
        if (logoImage != null)
        {
            Resources["BrandLogo"] = logoImage;
        }

        // Build DI container
        Diag("Building DI container...");
        // This is the container used for every non-elevated path, and both ShowUpdaterWindow and
        // the reinstall cleanup below depend on it.
        _serviceProvider = DependencyInjection.Configure(brandConfig);
        Diag("DI container built");

        // Mode was picked with an "uninstall" argument (any case) taking priority over the
        // config's updater flag, so an updater build run with uninstall still gets MainWindow.
        if (mode == InstallerMode.Updater)
        {
            ShowUpdaterWindow(brandConfig, updaterArgs);
            return;
        }

        Diag("Creating MainWindowViewModel...");
        var viewModel = _serviceProvider.GetRequiredService<BrandInstaller.ViewModels.MainWindowViewModel>();
        // The view model is initialised with the mode before it becomes the window's DataContext,
        // so bindings see the final state on first load.
        viewModel.Initialize(mode);

        var mainWindow = new BrandInstaller.Views.MainWindow
        {
            DataContext = viewModel,
            Title = brandConfig.ResolveTemplate(brandConfig.Strings.WindowTitle)
        };

        Diag("Showing MainWindow...");
        // MainWindow is set before Show so this window, and not the earlier dialogs, is the
        // application's main window.
        MainWindow = mainWindow;
        mainWindow.Show();
        Diag("MainWindow shown");
        Diag($"Mode: {mode}");

        // Check for existing installation (install mode only)
        if (mode == InstallerMode.Install)
        {
            var registryService = _serviceProvider.GetRequiredService<BrandInstaller.Services.Interfaces.IRegistryService>();
            // The lookup runs after the window is shown, so the prompt below can be owned by
            // mainWindow and appear over it.
            var existingPath = registryService.ReadInstallPathFromRegistry();
            Diag($"Registry check: existingPath={existingPath ?? "null"}");

            if (!string.IsNullOrEmpty(existingPath))
            {
                Diag($"Existing install found, showing reinstall prompt...");
                var message = brandConfig.ResolveTemplate(brandConfig.Strings.AlreadyInstalledMessage, existingPath);
                var title = brandConfig.ResolveTemplate(brandConfig.Strings.AlreadyInstalledTitle);
                var result = MessageBox.Show(
                    mainWindow,
                    message,
                    title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // On Yes, four cleanup steps run in order, each in its own try, so one failure
                // only goes to the diag log and does not stop the rest; the method then returns
                // with the wizard open for a fresh install.
                if (result == MessageBoxResult.Yes)
                {
                    Diag("User confirmed reinstall, cleaning up old installation...");
                    try
                    {
                        var shortcutService = _serviceProvider.GetRequiredService<BrandInstaller.Services.Interfaces.IShortcutService>();
                        shortcutService.DeleteShortcutsByConfig(brandConfig.Shortcuts);
                    }
                    catch (Exception ex) { Diag("Shortcut cleanup: " + ex.Message); }

                    if (brandConfig.ContextMenuDll.Enabled)
                    {
                        try
                        {
                            var dllReg = _serviceProvider.GetRequiredService<BrandInstaller.Services.Interfaces.IDllRegistrationService>();
                            // For example, an existing path of C:\Apps\Brand and a RelativePath of
                            // bin\menu.dll give C:\Apps\Brand\bin\menu.dll.
                            var dllPath = Path.Combine(existingPath, brandConfig.ContextMenuDll.RelativePath);
                            // Blocks the UI thread for at most 10 seconds; after a timeout Wait
                            // returns false and cleanup continues, while a faulted task throws an
                            // AggregateException that the catch below logs.
                            Task.Run(() => dllReg.UnregisterAsync(dllPath, CancellationToken.None))
                                .Wait(TimeSpan.FromSeconds(10));
                        }
                        catch (Exception ex) { Diag("DLL unregister: " + ex.Message); }
                    }

                    if (brandConfig.Protocol.Enabled)
                    {
                        try
                        {
                            var protocolReg = _serviceProvider.GetRequiredService<BrandInstaller.Services.Interfaces.IProtocolRegistrationService>();
                            protocolReg.Unregister(brandConfig.Protocol.Name);
                        }
                        catch (Exception ex) { Diag("Protocol unregister: " + ex.Message); }
                    }

                    try
                    {
                        _serviceProvider.GetRequiredService<BrandInstaller.Services.Interfaces.IRegistryService>().RemoveUninstallEntry();
                    }
                    catch (Exception ex) { Diag("Registry cleanup: " + ex.Message); }

                    // Now proceed with fresh install
                    Diag("Old installation cleaned up, proceeding with fresh install");
                    return;
                }
                else
                {
                    Diag("User cancelled reinstall");
                    // Declining the reinstall is a normal exit with the Success code, not an
                    // error.
                    Shutdown((int)ExitCodes.Success);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Update mode: one progress window runs the update. With --wait-pid it first waits for the
    /// launching process (the running app) to exit, shown as a leading 'Waiting' step.
    /// </summary>
    private void ShowUpdaterWindow(BrandConfig brandConfig, UpdaterArguments updaterArgs)
    {
        // Non-null here because ShowUpdaterWindow is only reached after the container is built
        // above.
        var services = _serviceProvider!;
        var viewModel = services.GetRequiredService<BrandInstaller.ViewModels.ProgressPageViewModel>();
        // waitingForApp is true only when a wait PID was passed, so the progress view can show its
        // leading waiting step.
        viewModel.Prepare(InstallerMode.Updater, waitingForApp: updaterArgs.WaitPid is not null);

        // The delegate resolves IAppShutdownService only when UpdaterWindow invokes it, with the
        // captured PID and the window's token; with no PID it is null and the window starts the
        // update straight away.
        Func<CancellationToken, Task>? beforeStart = updaterArgs.WaitPid is int pid
            ? ct => services.GetRequiredService<BrandInstaller.Services.Interfaces.IAppShutdownService>()
                .WaitForProcessExitAsync(pid, ct)
            : null;

        var window = new BrandInstaller.Views.UpdaterWindow(viewModel, beforeStart)
        {
            Title = brandConfig.ResolveTemplate(brandConfig.Strings.WindowTitle)
        };
        MainWindow = window;
        window.Show();
        Diag("UpdaterWindow shown");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the guard releases the single-instance hold; IServiceProvider is not itself
        // disposable, so the provider is disposed only if its concrete type is.
        _guard?.Dispose();
        (_serviceProvider as IDisposable)?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Takes the first manifest resource whose name ends with brand.json, ignoring case, and
    /// deserializes it with case-insensitive property names; a missing resource throws with the
    /// full resource list, and JSON that yields null throws too, and both reach the Startup Error
    /// dialog.
    /// </summary>
    private static BrandConfig LoadBrandConfig()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("brand.json", StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
        {
            throw new InvalidOperationException(
                "Embedded resource 'brand.json' not found. Available resources:\n" +
                string.Join("\n", assembly.GetManifestResourceNames()));
        }

        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();

        return JsonSerializer.Deserialize<BrandConfig>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Failed to deserialize brand configuration.");
    }

    /// <summary>
    /// Registers a brush and a Color under matching keys for each of the eight theme colors, plus
    /// two font sizes. Because this dictionary is merged after the base theme, its entries win for
    /// any shared key.
    /// </summary>
    private void ApplyBrandTheme(BrandConfig config)
    {
        var theme = config.Theme;
        var resources = new ResourceDictionary();

        resources["PrimaryBrush"] = new System.Windows.Media.SolidColorBrush(ColorFromHex(theme.PrimaryColor));
        resources["AccentBrush"] = new System.Windows.Media.SolidColorBrush(ColorFromHex(theme.AccentColor));
        resources["BackgroundBrush"] = new System.Windows.Media.SolidColorBrush(ColorFromHex(theme.BackgroundColor));
        resources["SidebarBrush"] = new System.Windows.Media.SolidColorBrush(ColorFromHex(theme.SidebarColor));
        resources["SidebarTextBrush"] = new System.Windows.Media.SolidColorBrush(ColorFromHex(theme.SidebarTextColor));
        resources["TextBrush"] = new System.Windows.Media.SolidColorBrush(ColorFromHex(theme.TextColor));
        resources["SuccessBrush"] = new System.Windows.Media.SolidColorBrush(ColorFromHex(theme.SuccessColor));
        resources["ErrorBrush"] = new System.Windows.Media.SolidColorBrush(ColorFromHex(theme.ErrorColor));

        // Also override Color resources
        resources["PrimaryColor"] = ColorFromHex(theme.PrimaryColor);
        resources["AccentColor"] = ColorFromHex(theme.AccentColor);
        resources["BackgroundColor"] = ColorFromHex(theme.BackgroundColor);
        resources["SidebarColor"] = ColorFromHex(theme.SidebarColor);
        resources["SidebarTextColor"] = ColorFromHex(theme.SidebarTextColor);
        resources["TextColor"] = ColorFromHex(theme.TextColor);
        resources["SuccessColor"] = ColorFromHex(theme.SuccessColor);
        resources["ErrorColor"] = ColorFromHex(theme.ErrorColor);

        // Cast to double because WPF font sizes are double, and a resource of another numeric type
        // would not apply to FontSize.
        resources["HeaderFontSize"] = (double)theme.HeaderFontSize;
        resources["BodyFontSize"] = (double)theme.BodyFontSize;

        Resources.MergedDictionaries.Add(resources);
    }

    /// <summary>
    /// Uses the first resource name ending with the suffix, ignoring case, or null if none. OnLoad
    /// caching reads the whole stream during EndInit, so disposing the stream afterwards is fine,
    /// and Freeze makes the bitmap immutable and usable from other threads.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapImage? LoadEmbeddedImage(string suffix)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
            return null;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
            return null;

        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Same suffix lookup as LoadEmbeddedImage, but returns the whole resource as text, or null
    /// when nothing matches.
    /// </summary>
    internal static string? LoadEmbeddedText(string suffix)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
            return null;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
            return null;

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static System.Windows.Media.Color ColorFromHex(string hex)
    {
        // ColorConverter accepts strings such as #FF0000 or #80FF0000; an unparsable value throws,
        // which escapes StartupCore and ends startup with exit code 2.
        return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
    }
}
