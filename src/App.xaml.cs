/*
 * Builds the app's object graph by hand at startup and disposes the player at exit. OnStartup
 * creates one logger and an mpv player controller, installs a UI-thread exception handler, then
 * builds three HTTP clients with 60, 30 and 20 second timeouts. The Xtream, EPG and M3U playlist
 * services share the network service's client, while the portal and TMDB services each get their
 * own. All services go into the main view model, which backs the main window.
 */
using System;
using System.Net.Http;
using System.Windows;
using IptvWpf.Player;
using IptvWpf.Services;
using IptvWpf.ViewModels;
using IptvWpf.Views;

namespace IptvWpf;

public partial class App : Application
{
    private FileLogger? _logger;
    private MpvPlayerController? _player;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _logger = new FileLogger();
        _player = new MpvPlayerController(_logger);

        // Setting Handled keeps the app running after the error is logged and shown to the user.
        DispatcherUnhandledException += (_, args) =>
        {
            _logger.LogError("Unhandled UI exception.", args.Exception);
            MessageBox.Show(args.Exception.Message, "Błąd aplikacji", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        var networkService = new IptvNetworkService(_logger);
        var httpClient = networkService.CreateAppClient("CrazyIPTV-Windows/0.4.42", TimeSpan.FromSeconds(60));
        // The 30-second timeout and JSON Accept header apply only to portal requests.
        var portalHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        portalHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CrazyIPTV-Windows/0.4.64");
        portalHttpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        var configService = new ConfigService(_logger);
        var xtreamApiService = new XtreamApiService(httpClient, _logger);
        var epgService = new EpgService(httpClient, xtreamApiService, _logger);
        var playlistService = new M3uPlaylistService(httpClient, xtreamApiService, _logger);
        var portalService = new PortalService(portalHttpClient, _logger);
        var machineIdService = new MachineIdService();
        var tmdbHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        tmdbHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CrazyIPTV-Windows/0.4.64");
        var tmdbService = new TmdbService(tmdbHttpClient, _logger);
        var viewModel = new MainViewModel(configService, xtreamApiService, epgService, playlistService, portalService, machineIdService, tmdbService, _player, networkService, _logger);
        var window = new MainWindow(viewModel);
        window.Show();
    }

    /// <summary>
    /// The player is disposed before base exit handling runs.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        if (_player is not null)
            await _player.DisposeAsync();

        base.OnExit(e);
    }
}
