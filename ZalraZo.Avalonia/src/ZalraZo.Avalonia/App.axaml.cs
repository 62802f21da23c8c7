/*
 * Builds the dependency-injection container, then on desktop startup runs a best-effort staging
 * sweep, loads and migrates configuration, and opens the main window sized and centred for the
 * screen it lands on. Initialize runs ConfigureServices first, so the container exists before the
 * startup handler resolves the configuration service and the main view model from it. A local
 * sizing routine runs again when the window opens, on every move and on every window-state change.
 * When a screen is found, it also pushes that screen's scaling into shared UI resources through
 * ApplyUiScale. On exit the configuration is saved through the same singleton configuration
 * service.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Microsoft.Extensions.DependencyInjection;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Views;
using ZalraZo.Avalonia.MVVM.Services;
using ZalraZo.Avalonia.MVVM.Services.DataConversion;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;

namespace ZalraZo.Avalonia
{
    /// <summary>
    /// Holds the service container for the whole application and the last applied UI scale; the
    /// startup, sizing and exit handlers below share both.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Margin in logical units kept between a force-sized window and the working-area edges; it
        /// is multiplied by the screen scaling, so at 1.25 it becomes round(15.0) = 15 pixels.
        /// </summary>
        private const double SafeScreenMargin = 12;

        /// <summary>
        /// Assigned only in ConfigureServices and read by the startup and exit handlers, which
        /// reach it through null checks.
        /// </summary>
        private ServiceProvider? _serviceProvider;
        /// <summary>
        /// Last scaling written into the resources. It starts at 1.0, so a first ApplyUiScale call
        /// with a scaling within 0.01 of 1.0 writes nothing, and the resources keep the values they
        /// already hold.
        /// </summary>
        private double _currentUiScale = 1.0;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            // Force light theme for consistent appearance across all platforms
            RequestedThemeVariant = global::Avalonia.Styling.ThemeVariant.Light;
            // The provider must exist before OnFrameworkInitializationCompleted, which resolves
            // services from it.
            ConfigureServices();
        }

        /// <summary>
        /// Declared async void so it can await configuration loading. As a result, the base call at
        /// the end runs only after the sweep, load, migration and window setup have finished.
        /// </summary>
        public override async void OnFrameworkInitializationCompleted()
        {
            // Only the classic desktop lifetime gets a window; under any other lifetime only the
            // base call runs.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Declared before the local function so the function can capture it; it stays null
                // until the view model resolves and the view is built below.
                var mainFormView = default(MainFormView);

                // With forceSize true, it picks 90% of the screen's logical working area within
                // fixed limits and centres the window inside a safe margin. With forceSize false,
                // it keeps the current size capped to the working area and pulls the window back
                // into the rectangle spanning all screens.
                void ApplyWindowSizing(bool forceSize)
                {
                    // Prefers the screen containing the window and falls back to the primary
                    // screen.
                    var screen = mainFormView?.Screens?.ScreenFromVisual(mainFormView) ?? mainFormView?.Screens?.Primary;
                    if (screen == null)
                    {
                        // Without screen information, a forced call still gives the window a fixed
                        // 1200 by 600 logical size, the same fallbacks passed to Clamp below.
                        if (forceSize)
                        {
                            mainFormView!.Width = 1200;
                            mainFormView.Height = 600;
                        }
                        return;
                    }

                    var monitorArea = screen.Bounds;
                    var workingArea = screen.WorkingArea;
                    // Working-area values are in device pixels. Dividing by this factor converts
                    // them to the logical units that Width, Height and MaxWidth use, and
                    // multiplying converts back.
                    var scaling = screen.Scaling;

                    // Runs on every call, including each move, so the UI resources follow the
                    // window when it is dragged to a screen with different scaling; ApplyUiScale
                    // returns early when the value is unchanged.
                    ApplyUiScale(scaling);

                    var logicalWidth = workingArea.Width / scaling;
                    var logicalHeight = workingArea.Height / scaling;

                    // Dynamic MaxWidth/MaxHeight ensures you can drag it to other displays
                    mainFormView!.MaxWidth = logicalWidth;
                    mainFormView.MaxHeight = logicalHeight;

                    // MaxWidth and MaxHeight are updated first, so they hold for maximised and
                    // full-screen windows too; the size and position of such windows are left
                    // alone.
                    if (mainFormView.WindowState == WindowState.Maximized || mainFormView.WindowState == WindowState.FullScreen)
                    {
                        return;
                    }

                    // Example: a 2560 by 1400 pixel working area at scaling 1.25 is 2048 by 1120
                    // logical. 90% gives 1843.2 wide, inside 720 to 1920, and 1008 high, inside
                    // 520 to 1120, so those become the new size.
                    var targetWidth = forceSize ? Clamp(logicalWidth, 0.9, 720, 1920, 1200) : mainFormView.Width;
                    var targetHeight = forceSize ? Clamp(logicalHeight, 0.9, 520, 1200, 600) : mainFormView.Height;

                    // Clamp can return its fallback unbounded when the area is invalid, and a
                    // non-forced call keeps the current size, so both are capped to the logical
                    // area here.
                    targetWidth = Math.Min(targetWidth, logicalWidth);
                    targetHeight = Math.Min(targetHeight, logicalHeight);

                    // A NaN or infinite target leaves the existing size untouched instead of being
                    // assigned.
                    if (!double.IsNaN(targetWidth) && !double.IsInfinity(targetWidth))
                        mainFormView.Width = targetWidth;
                    if (!double.IsNaN(targetHeight) && !double.IsInfinity(targetHeight))
                        mainFormView.Height = targetHeight;

                    // Converts the size back to device pixels so it can be compared with the
                    // pixel-based working area and Position; in the example above, 1843.2 by 1008
                    // becomes 2304 by 1260.
                    var windowSizePixels = new PixelSize(
                        (int)Math.Round(mainFormView.Width * scaling),
                        (int)Math.Round(mainFormView.Height * scaling));
                    var currentPosition = mainFormView.Position;

                    if (forceSize)
                    {
                        // Dynamic centering on the specific screen where launched
                        var leftBound = workingArea.X;
                        var topBound = workingArea.Y;
                        // Right and bottom bounds are the furthest left and top edges at which the
                        // window still fits; they collapse to the left and top edges when the
                        // window is larger than the area.
                        var rightBound = workingArea.X + Math.Max(0, workingArea.Width - windowSizePixels.Width);
                        var bottomBound = workingArea.Y + Math.Max(0, workingArea.Height - windowSizePixels.Height);

                        // We want to keep the window within the bounds of the working area
                        var centeredX = leftBound + Math.Max(0, (workingArea.Width - windowSizePixels.Width) / 2);
                        // Half of the spare space on each axis, never negative, with integer
                        // division dropping an odd pixel. In the example that is (2560 − 2304) / 2
                        // = 128 and (1400 − 1260) / 2 = 70 pixels from the working area's origin.
                        var centeredY = topBound + Math.Max(0, (workingArea.Height - windowSizePixels.Height) / 2);
                        var safeMarginPixels = (int)Math.Round(SafeScreenMargin * scaling);

                        if (safeMarginPixels > 0)
                        {
                            var minX = leftBound + safeMarginPixels;
                            // The upper limit is never below the lower one, which keeps Math.Clamp
                            // from throwing. When the spare space is less than twice the margin,
                            // the margin from the left or top wins. Example: spare 20, margin 15
                            // gives centre 10, min 15, max max(15, 5) = 15, so X is origin + 15.
                            var safeMaxX = Math.Max(minX, rightBound - safeMarginPixels);
                            var minY = topBound + safeMarginPixels;
                            var safeMaxY = Math.Max(minY, bottomBound - safeMarginPixels);

                            centeredX = Math.Clamp(centeredX, minX, safeMaxX);
                            centeredY = Math.Clamp(centeredY, minY, safeMaxY);
                        }

                        var centeredPosition = new PixelPoint(centeredX, centeredY);
                        // Position is written only when it changes; the PositionChanged handler
                        // re-enters this function, so an unconditional write would trigger it
                        // without need.
                        if (centeredPosition != currentPosition)
                        {
                            mainFormView.Position = centeredPosition;
                        }
                        return;
                    }

                    // Only reposition if the window is off-screen on ALL monitors (e.g. resolution changed)
                    var allScreens = mainFormView.Screens?.All;
                    // A non-forced call cannot reposition without a screen list.
                    if (allScreens == null || allScreens.Count == 0) return;

                    // These accumulate the single bounding rectangle of all screens' working
                    // areas, not each screen separately. A window lying in a gap between screens
                    // of different sizes therefore still counts as inside.
                    int minScreenX = int.MaxValue, minScreenY = int.MaxValue;
                    int maxScreenX = int.MinValue, maxScreenY = int.MinValue;

                    foreach (var s in allScreens)
                    {
                        var area = s.WorkingArea;
                        if (area.X < minScreenX) minScreenX = area.X;
                        if (area.Y < minScreenY) minScreenY = area.Y;
                        if (area.X + area.Width > maxScreenX) maxScreenX = area.X + area.Width;
                        if (area.Y + area.Height > maxScreenY) maxScreenY = area.Y + area.Height;
                    }

                    if (minScreenX == int.MaxValue || maxScreenX == int.MinValue) return;

                    // The top-left is clamped so the whole window fits in that rectangle when it
                    // can; if the window is larger, the limit collapses to the left or top edge.
                    // Example: a rectangle from 0 to 3840, a window 2304 wide and X = 3000 give
                    // max X 1536, so X becomes 1536.
                    var maxX = Math.Max(minScreenX, maxScreenX - windowSizePixels.Width);
                    var maxY = Math.Max(minScreenY, maxScreenY - windowSizePixels.Height);
                    var clampedX = Math.Clamp(currentPosition.X, minScreenX, maxX);
                    var clampedY = Math.Clamp(currentPosition.Y, minScreenY, maxY);
                    var clampedPosition = new PixelPoint(clampedX, clampedY);

                    // Same guard as in the forced branch: the write happens only when the clamp
                    // actually moved the window.
                    if (clampedPosition != currentPosition)
                    {
                        mainFormView.Position = clampedPosition;
                    }
                }

                try
                {
                    // A static call made before any service is resolved, with a seven-day period.
                    // Any exception is swallowed, so a failed sweep does not stop startup.
                    DownloadService.SweepAbandonedStagingRoots(TimeSpan.FromDays(7));
                }
                catch
                {
                    // Best-effort cleanup.
                }

                // GetService returns null rather than throwing when nothing is registered, so a
                // missing registration skips loading instead of failing.
                var configService = _serviceProvider?.GetService<IConfigurationService>();
                if (configService != null)
                    await configService.LoadConfigurationAsync();

                // Runs only after the configuration load has completed.
                if (_serviceProvider != null)
                    Compatibility.Settings.Initialize(_serviceProvider);

                // A legacy settings file next to the executable is migrated after the current
                // configuration has been loaded; without a configuration service, the file is
                // ignored.
                var legacyConfigPath = Path.Combine(AppContext.BaseDirectory, "App.config");
                if (File.Exists(legacyConfigPath) && configService != null)
                {
                    await configService.MigrateFromLegacyConfigAsync(legacyConfigPath);
                }

                // Subscribed before the window is created, so exiting the lifetime saves the
                // configuration through OnDesktopExit.
                desktop.Exit += OnDesktopExit;

                // Create and show main window with injected ViewModel
                var mainViewModel = _serviceProvider?.GetService<MainFormViewModel>();
                if (mainViewModel != null)
                {
                    // Resolving MainFormViewModel builds a new transient instance and, on first
                    // use, the singleton services it depends on.
                    mainFormView = new MainFormView(mainViewModel);
                    desktop.MainWindow = mainFormView;

                    // Opened forces size and centring; moves and state changes only cap the size
                    // and pull the window back into range. GetObservable also reports the current
                    // state when subscribed, so that handler runs once right away, with
                    // mainFormView already assigned.
                    mainFormView.Opened += (_, _) => ApplyWindowSizing(true);
                    mainFormView.PositionChanged += (_, _) => ApplyWindowSizing(false);
                    mainFormView.GetObservable(Window.WindowStateProperty)
                        .Subscribe(_ => ApplyWindowSizing(false));

                    // A further forced sizing is queued at background priority, so it runs after
                    // higher-priority dispatcher work such as layout.
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyWindowSizing(true), global::Avalonia.Threading.DispatcherPriority.Background);
                }
                else
                {
                    // The fallback window gets none of the sizing handlers above.
                    desktop.MainWindow = new MainView(); // Fallback
                }

                // Show the window automatically
                if (desktop.MainWindow != null)
                {
                    // Activate after Show brings the newly shown window to the foreground.
                    desktop.MainWindow.Show();
                    desktop.MainWindow.Activate();
                }
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Returns available × ratio kept between minLimit and maxLimit, with both limits lowered
        /// to available on a smaller area; an invalid area returns fallback as is. Because min ≤
        /// available and max is at least min, Math.Clamp never sees min above max. Example:
        /// available 600, ratio 0.9, limits 720 to 1920 gives target 540, min 600, max 600, result
        /// 600.
        /// </summary>
        internal static double Clamp(double available, double ratio, double minLimit, double maxLimit, double fallback)
        {
            if (available <= 0 || double.IsNaN(available) || double.IsInfinity(available))
                return fallback;

            var target = available * ratio;
            if (double.IsNaN(target) || double.IsInfinity(target) || target <= 0)
                target = fallback;

            var min = Math.Min(minLimit, available);
            var max = Math.Min(Math.Max(maxLimit, min), available);

            return Math.Clamp(target, min, max);
        }

        /// <summary>
        /// Použije faktor škálovania zo systému ako globálny UI škálovací faktor cez Application Resources.
        /// Ovláda ToolbarButtonSize, ToolbarIconSize, ActionButtonMinWidth, ActionButtonHeight,
        /// FontSizeS, FontSizeM, FontSizeL —
        /// keď je scale < 1: škálované (najmenej na 75%); keď scale ≥ 1: štandard bez ďalšieho škálovania.
        /// </summary>
        private void ApplyUiScale(double scale)
        {
            // Ak by scale bol nezmyselný, použije sa 1.0.
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
                scale = 1.0;

            // Early-exit ak sa veľkosť nemení
            if (Math.Abs(scale - _currentUiScale) < 0.01)
                return;

            // Stored before the resources are written, so the next call compares against it;
            // returning from 0.8 to 1.0 differs by 0.2 and rewrites every resource to its base
            // size.
            _currentUiScale = scale;

            // UiScale holds the raw screen scaling, including values above 1, unlike the sizes
            // below.
            Resources["UiScale"] = scale;

            // Mäkké ohraničenie škálovania (< 1.0 len pri nízkom DPI):
            // nikdy nezmenšujeme pod 75% ani nezväčšujeme nad 100%.
            var eSmallDisplayFactor = scale < 1.0 ? Math.Clamp(scale, 0.75, 1.0) : 1.0;

            // --- Kompaktné tlačidlá (toolbar ikon) ---
            Resources["ToolbarButtonSize"] = 28.8 * eSmallDisplayFactor;
            // Example: at scaling 0.8 the button is 23.04 and the icon 15.36; at 0.5 the factor
            // stops at 0.75, giving 21.6 and 14.4; at 1.5 the factor is 1.0, giving 28.8 and 19.2.
            Resources["ToolbarIconSize"] = 19.2 * eSmallDisplayFactor;

            // --- Akčné tlačidlá ---
            Resources["ActionButtonMinWidth"] = 88 * eSmallDisplayFactor;
            Resources["ActionButtonHeight"] = 35.2 * eSmallDisplayFactor;

            // --- Typografia ---
            Resources["FontSizeS"] = 9.6 * eSmallDisplayFactor;
            Resources["FontSizeM"] = 11.2 * eSmallDisplayFactor;
            // At the 0.75 floor, the three font sizes come to 7.2, 8.4 and 9.6.
            Resources["FontSizeL"] = 12.8 * eSmallDisplayFactor;
        }

        /// <summary>
        /// Registers each service as a singleton and each view model as transient, so every
        /// resolved view model is new but all share one instance of each service. Factory lambdas
        /// run on first request, so registration order does not matter: ISerialDeviceService
        /// depends on IConnectionService, which is registered after it.
        /// </summary>
        private void ConfigureServices()
        {
            var services = new ServiceCollection();
            
            // Register services
            services.AddSingleton<ISecurityService, SecurityService>();

            // ConfigurationService je registrované ako singleton
            // Vďaka tomu zdieľa všetok konfiguračný state s konzumentmi, ako napr. SettingsViewModel
            // Načítanie sa uskutočňuje v OnFrameworkInitializationCompleted
            services.AddSingleton<IConfigurationService>(provider => 
            {
                var securityService = provider.GetRequiredService<ISecurityService>();
                return new ConfigurationService(securityService);
            });
            services.AddSingleton<Configuration.SettingsWrapper>();
            services.AddSingleton<IMessageService, MessageService>();
            services.AddSingleton<IFileDialogService, FileDialogService>();
            services.AddSingleton<IDialogService, DialogService>();
            services.AddSingleton<ISerialDeviceService>(provider =>
                new SshSerialDeviceService(provider.GetRequiredService<IConnectionService>()));
            services.AddSingleton<IConnectionService>(provider =>
            {
                var configService = provider.GetRequiredService<IConfigurationService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                return new ConnectionService(configService, messageService);
            });
            services.AddSingleton<IFileIconService, FileIconService>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<IProgressService>(provider =>
            {
                var dialogService = provider.GetRequiredService<IDialogService>();
                return new ProgressService(dialogService);
            });
            services.AddSingleton<IInstrumentInfoService>(provider =>
            {
                var connectionService = provider.GetRequiredService<IConnectionService>();
                var progressService = provider.GetRequiredService<IProgressService>();
                return new InstrumentInfoService(connectionService, progressService);
            });
            services.AddSingleton<IDataDiscoveryService>(provider => new DataDiscoveryService(provider.GetRequiredService<IMessageService>()));
            services.AddSingleton<IUpdateInstrumentService>(provider =>
            {
                var connectionService = provider.GetRequiredService<IConnectionService>();
                var progressService = provider.GetRequiredService<IProgressService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                var fileDialogService = provider.GetRequiredService<IFileDialogService>();
                var dialogService = provider.GetRequiredService<IDialogService>();
                // The two path strings are fixed here and are not read from configuration.
                return new UpdateInstrumentService(
                    connectionService,
                    "/media/tem/teminstrument/",
                    "/C:/sTEM/",
                    progressService,
                    messageService,
                    fileDialogService,
                    dialogService);
            });
            services.AddSingleton<IFileManagementService>(provider =>
            {
                var connectionService = provider.GetRequiredService<IConnectionService>();
                var iconService = provider.GetRequiredService<IFileIconService>();
                var configService = provider.GetRequiredService<IConfigurationService>();
                return new FileManagementService(connectionService, iconService, configService);
            });
            // DataConversion Services
            services.AddSingleton<IProcessRunner, ProcessRunner>();
            services.AddSingleton<IConverterLocator, ConverterLocator>();
            services.AddSingleton<IConversionOrchestrator, ConversionOrchestrator>();
            services.AddSingleton<IInstrumentDetectionService, InstrumentDetectionService>();
            
            // Register native converters
            services.AddSingleton<ConvertersCS.Engine.XyzConverter>();
            services.AddSingleton<ConvertersCS.Engine.UsfConverter>();
            services.AddSingleton<ConvertersCS.Engine.WorkbenchConverterSelector>();

            // Register conversion format converters
            services.AddSingleton<IConverter, AgsWorkbenchFormatConverter>();
            services.AddSingleton<IConverter, AgsSpiaUsfFormatConverter>();
            services.AddSingleton<IConverter, UsfRawFormatConverter>();
            services.AddSingleton<IConverter, XyzFormatConverter>();

            // Register Download and Upload services
            services.AddSingleton<IDownloadService>(provider =>
            {
                var connectionService = provider.GetRequiredService<IConnectionService>();
                var fileManagementService = provider.GetRequiredService<IFileManagementService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                var dialogService = provider.GetRequiredService<IDialogService>();
                return new DownloadService(connectionService, fileManagementService, messageService, dialogService);
            });
            services.AddSingleton<IUploadService>(provider =>
            {
                var connectionService = provider.GetRequiredService<IConnectionService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                return new UploadService(connectionService, messageService);
            });
            services.AddSingleton<IWiFiConnectionService, WiFiConnectionService>();
            services.AddSingleton<INetworkService>(provider =>
            {
                var connectionService = provider.GetRequiredService<IConnectionService>();
                var wifiConnectionService = provider.GetRequiredService<IWiFiConnectionService>();
                var progressService = provider.GetRequiredService<IProgressService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                return new NetworkService(connectionService, wifiConnectionService, progressService, messageService);
            });
            services.AddSingleton<IRemoteAccessService>(provider =>
            {
                var connectionService = provider.GetRequiredService<IConnectionService>();
                var progressService = provider.GetRequiredService<IProgressService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                var fileDialogService = provider.GetRequiredService<IFileDialogService>();
                return new RemoteAccessService(connectionService, progressService, messageService, fileDialogService);
            });

            // Register ViewModels
            services.AddTransient<MainFormViewModel>(provider =>
            {
                var connectionService = provider.GetRequiredService<IConnectionService>();
                var fileManagementService = provider.GetRequiredService<IFileManagementService>();
                var infoService = provider.GetRequiredService<IInstrumentInfoService>();
                var updateInstrumentService = provider.GetRequiredService<IUpdateInstrumentService>();
                var navigationService = provider.GetRequiredService<INavigationService>();
                var downloadService = provider.GetRequiredService<IDownloadService>();
                var uploadService = provider.GetRequiredService<IUploadService>();
                var networkService = provider.GetRequiredService<INetworkService>();
                var progressService = provider.GetRequiredService<IProgressService>();
                var dialogService = provider.GetRequiredService<IDialogService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                var fileDialogService = provider.GetRequiredService<IFileDialogService>();
                var configurationService = provider.GetRequiredService<IConfigurationService>();
                var instrumentDetectionService = provider.GetRequiredService<IInstrumentDetectionService>();
                var conversionOrchestrator = provider.GetRequiredService<IConversionOrchestrator>();
                var remoteAccessService = provider.GetRequiredService<IRemoteAccessService>();
                return new MainFormViewModel(
                    connectionService,
                    fileManagementService,
                    infoService,
                    updateInstrumentService,
                    navigationService,
                    downloadService,
                    uploadService,
                    networkService,
                    progressService,
                    dialogService,
                    messageService,
                    fileDialogService,
                    configurationService,
                    instrumentDetectionService,
                    conversionOrchestrator,
                    remoteAccessService
                );
            });

            services.AddTransient<MainViewModel>(provider =>
            {
                var navigationService = provider.GetRequiredService<INavigationService>();
                return new MainViewModel(navigationService);
            });

            // Register SettingsViewModel
            services.AddTransient<SettingsViewModel>(provider =>
            {
                var configurationService = provider.GetRequiredService<IConfigurationService>();
                var connectionService = provider.GetRequiredService<IConnectionService>();
                return new SettingsViewModel(configurationService, connectionService);
            });

            // Register ConvertDataViewModel
            services.AddTransient<ConvertDataViewModel>(provider =>
            {
                var configurationService = provider.GetRequiredService<IConfigurationService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                var fileDialogService = provider.GetRequiredService<IFileDialogService>();
                var progressService = provider.GetRequiredService<IProgressService>();
                var conversionOrchestrator = provider.GetRequiredService<IConversionOrchestrator>();
                var instrumentDetectionService = provider.GetRequiredService<IInstrumentDetectionService>();
                var dataDiscoveryService = provider.GetRequiredService<IDataDiscoveryService>();
                return new ConvertDataViewModel(
                    configurationService,
                    messageService,
                    fileDialogService,
                    progressService,
                    conversionOrchestrator,
                    instrumentDetectionService,
                    dataDiscoveryService
                );
            });

            // Register NmeaTerminalViewModel
            services.AddTransient<NmeaTerminalViewModel>(provider =>
            {
                var serialDeviceService = provider.GetRequiredService<ISerialDeviceService>();
                var dialogService = provider.GetRequiredService<IDialogService>();
                var messageService = provider.GetRequiredService<IMessageService>();
                return new NmeaTerminalViewModel(serialDeviceService, dialogService, messageService);
            });

            // After this build, further registrations on the collection no longer reach the
            // provider, so anything resolved must be added above.
            _serviceProvider = services.BuildServiceProvider();
        }

        public void Dispose()
        {
            // Disposing the provider also disposes the disposable singletons it created.
            _serviceProvider?.Dispose();
        }

        /// <summary>
        /// Also async void, so the handler returns to the caller at the await.
        /// ConfigureAwait(false) keeps the rest of the method from needing the UI thread during
        /// shutdown, and any exception is swallowed so exit proceeds.
        /// </summary>
        private async void OnDesktopExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
        {
            try
            {
                var configService = _serviceProvider?.GetService<IConfigurationService>();
                if (configService != null)
                    await configService.SaveConfigurationAsync().ConfigureAwait(false);
            }
            catch
            {
                // Shutdown save is best-effort.
            }
        }
    }
}
