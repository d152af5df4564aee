/*
 * Holds the state of the app's main window: the injected services, the channel, EPG, playback,
 * portal, proxy and VOD fields, the observable collections the view binds to, and the commands it
 * invokes. The constructor stores each service, subscribes to player errors and blocked-host
 * events, builds the fixed list of country filters, and then creates the commands. Most commands
 * are thin wrappers that discard their parameter and call an async method. Many can-execute
 * predicates read shared state such as IsBusy, SelectedChannel or the paging fields, so their
 * result changes as that state changes. InitializeVodCommands runs last.
 */
using System.Collections.ObjectModel;
using IptvWpf.Models;
using IptvWpf.Player;
using IptvWpf.Services;

namespace IptvWpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Channel paging constant. The paging commands below never read it; they only compare
    /// _currentPageIndex with _totalPages.
    /// </summary>
    private const int ChannelPageSize = 1000;
    private const int RecentChannelLimit = 20;
    private const string AppVersionValue = "0.4.94";
    /// <summary>
    /// Services assigned once in the constructor and never reassigned, because the fields are
    /// readonly. Every async command reaches the network, player, config or portal through these
    /// references.
    /// </summary>
    private readonly ConfigService _configService;
    private readonly XtreamApiService _xtreamApiService;
    private readonly EpgService _epgService;
    private readonly M3uPlaylistService _m3uPlaylistService;
    private readonly PortalService _portalService;
    private readonly MachineIdService _machineIdService;
    private readonly TmdbService _tmdbService;
    private readonly IptvNetworkService _networkService;
    private readonly IMpvPlayer _player;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Plain lists, so adding or removing items raises no change notifications. Only the
    /// ObservableCollection properties further down notify bound controls.
    /// </summary>
    private readonly List<ChannelItemViewModel> _allChannels = [];
    private readonly List<ChannelItemViewModel> _filteredChannels = [];
    private readonly List<CustomChannelGroup> _customChannelGroups = [];
    private readonly List<CustomVodGroup> _customVodGroups = [];
    /// <summary>
    /// Both lookups ignore case, so the keys "PL" and "pl" reach the same entry. A caller that
    /// tries to insert keys differing only by case with Add will throw on the second one, because
    /// the dictionary treats them as the same key.
    /// </summary>
    private readonly Dictionary<string, string> _categoryNamesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _categoryIdsByRegionKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Favorite ids compare without case: adding "Abc" and then "abc" leaves one entry, and
    /// Contains("ABC") returns true.
    /// </summary>
    private readonly HashSet<string> _favoriteIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created with an initial and maximum count of 1, so at most one caller holds it at a time. It
    /// can be awaited with WaitAsync, which makes it an async-friendly mutex where a lock statement
    /// cannot span an await.
    /// </summary>
    private readonly SemaphoreSlim _playbackLock = new(1, 1);
    /// <summary>
    /// Each token source is null until its operation first runs, so any code that reads one must
    /// handle null.
    /// </summary>
    private CancellationTokenSource? _epgCancellation;
    private CancellationTokenSource? _filterCancellation;
    private CancellationTokenSource? _statsCancellation;
    private int _epgRequestVersion;
    private bool _suppressSelectedChannelEpgLoad;
    private int _playbackGeneration;
    private StreamFormat _selectedStreamFormat;
    private bool _isSettingsOpen;
    private bool _isBusy;
    private bool _isEpgBusy;
    private bool _isPaused;
    private bool _isPlayerFullscreen;
    private bool _isPlayerSettingsOpen;
    private bool _suppressPlayerTrackSelection;
    private PlayerTrackOption? _selectedAudioTrack;
    private PlayerTrackOption? _selectedSubtitleTrack;
    private bool _showFavoritesOnly;
    private bool _deinterlace;
    private bool _isRecording;
    private bool _timeshiftEnabled;
    private bool _isVolumePopupOpen;
    private bool _isAudioTrackPopupOpen;
    private bool _isSubtitleTrackPopupOpen;
    private bool _isPortalAlertVisible;
    private bool _isPortalAlertWarning;
    private bool _isPortalAlertDetailsVisible;
    private string? _portalAlertDetails;
    private bool _isPortalManaged;
    private PortalProfileInfo? _selectedPortalProfile;
    private bool _suppressPortalProfileSwitch;
    private bool _isStartupInitializing;
    private bool _suppressConfigPersistence;
    private string? _recordingFilePath;
    private double _timeshiftOffsetSeconds;
    private bool _suppressTimeshiftSeek;
    private DateTimeOffset? _playbackStartedAt;
    private bool _isAccountInfoOpen;
    private double _currentProgramProgress;
    private double _programSeekProgress;
    private double _currentProgramDurationSeconds;
    private bool _suppressProgramSeek;
    private bool _tvSeekDragging;
    private bool _isProgramOverlayVisible;
    private int _programOverlayVersion;
    private int _currentPageIndex;
    private int _totalPages;
    private XtreamCategory? _selectedCategory;
    private RegionFilter? _selectedRegion;
    private EpgSourcePreset? _selectedEpgPreset;
    private ChannelItemViewModel? _selectedChannel;
    private ChannelItemViewModel? _nowPlayingChannel;
    private nint _videoHostHandle;
    private bool _proxyEnabled;
    private string _serverUrl = string.Empty;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _epgUrl = string.Empty;
    /// <summary>
    /// The default is a bare executable name with no directory. Resolving it is left to whatever
    /// starts the process.
    /// </summary>
    private string _mpvPath = "mpv";
    private bool _useEmbeddedPlayer = true;
    private string _externalSubtitlePath = string.Empty;
    private bool _isLive = true;
    private bool _hardwareDecoding = true;
    private bool _timeshiftUseDisk = true;
    /// <summary>
    /// Both volume fields start at 80, so the current level and the last audible level agree before
    /// the user changes anything.
    /// </summary>
    private int _volume = 80;
    private int _lastAudibleVolume = 80;
    private int _bufferSeconds = 8;
    private int _timeshiftMinutes = 60;
    private string _selectedResolution = "Auto";
    private string _selectedHlsBitrate = "max";
    private string _timeshiftDirectory = string.Empty;
    private string _portalBaseUrl = "https://portal.example";
    private string _machineId = string.Empty;
    private string _machineMacAddress = string.Empty;
    private string _portalStatus = "Nie sparowano z portalem.";
    private string _portalAlertTitle = string.Empty;
    private string _portalAlertMessage = string.Empty;
    private string _portalProfileName = string.Empty;
    /// <summary>
    /// Stored as a negative offset in seconds; -60 reaches one minute behind the live point.
    /// </summary>
    private double _timeshiftMinimumSeconds = -60;
    private string _selectedProfileName = "Default";
    private string _selectedChannelGroup = "Wszystkie sekcje";
    private string _selectedCustomGroupName = "Wszystkie listy";
    private string _selectedVodCustomGroupName = "Wszystkie listy";
    private string _newProfileName = string.Empty;
    private string _newCustomGroupName = string.Empty;
    private string _searchText = string.Empty;
    private string _channelStats = "Kanały: 0";
    private string _paginationStatus = "Strona 0/0";
    private string _playbackStats = "Player nieaktywny";
    /// <summary>
    /// Initial display text, kept in fields so that the view shows something before the first
    /// status update.
    /// </summary>
    private string _statusMessage = "Wpisz dane w ustawieniach i pobierz listę kanałów.";
    private string _accountSummary = "Nie połączono.";
    private string _accountStatus = "Nie połączono";
    private string _accountAuth = "Brak danych";
    private string _accountExpiration = "brak danych";
    private string _accountConnections = "?/?";
    private string _epgStatus = "Wybierz kanał, aby zobaczyć program.";
    private bool _isEpgEmpty = true;
    private string _currentChannelName = string.Empty;
    private string _currentProgramTitle = "Brak aktualnego programu";
    private string _currentProgramTime = string.Empty;
    /// <summary>
    /// Starts as an empty AppConfig rather than null, so its members can be read before any config
    /// has been loaded.
    /// </summary>
    private AppConfig _currentConfig = new();

    /// <summary>
    /// Each collection is get-only and created once, so a binding keeps the same instance for the
    /// view model's lifetime. Updates have to change the contents in place; a replaced collection
    /// would not be seen.
    /// </summary>
    public ObservableCollection<XtreamCategory> Categories { get; } = [];
    public ObservableCollection<XtreamCategory> FilteredCategories { get; } = [];
    public ObservableCollection<string> ChannelGroups { get; } = [];
    public ObservableCollection<ChannelItemViewModel> Channels { get; } = [];
    public ObservableCollection<ChannelItemViewModel> RecentChannels { get; } = [];
    public ObservableCollection<EpgProgramViewModel> EpgPrograms { get; } = [];
    public ObservableCollection<string> ProfileNames { get; } = [];
    public ObservableCollection<PortalProfileInfo> PortalProfiles { get; } = [];
    public ObservableCollection<string> CustomGroupNames { get; } = [];
    public ObservableCollection<string> VodCustomGroupNames { get; } = [];
    /// <summary>
    /// Exactly two formats are offered, Ts and Hls, in that order.
    /// </summary>
    public IReadOnlyList<StreamFormat> StreamFormats { get; } = [StreamFormat.Ts, StreamFormat.Hls];
    /// <summary>
    /// Has no initializer. It is assigned only in the constructor, which a get-only auto-property
    /// allows.
    /// </summary>
    public IReadOnlyList<RegionFilter> RegionFilters { get; }

    /// <summary>
    /// "Auto" is the initial value of _selectedResolution, so the default selection is present in
    /// this list. The same holds for "max" in the bitrate list below.
    /// </summary>
    public IReadOnlyList<string> ResolutionOptions { get; }
        = ["Auto", "360p", "480p", "720p", "1080p"];
    public IReadOnlyList<string> HlsBitrateOptions { get; }
        = ["max", "4000k", "3000k", "2000k", "1500k", "800k", "min"];
    /// <summary>
    /// Only the two middle presets carry a Url. The first and last leave it unset, so whatever code
    /// reads a preset's Url has to handle that case.
    /// </summary>
    public IReadOnlyList<EpgSourcePreset> EpgPresets { get; } =
    [
        new() { Key = "xtream", Name = "Z konta IPTV (Xtream xmltv.php)" },
        new() { Key = "epg-ovh-pl", Name = "EPG.ovh Polska", Url = "https://epg.ovh/pl.xml" },
        new() { Key = "epg-ovh-pltv", Name = "EPG.ovh PL TV", Url = "https://epg.ovh/pltv.xml" },
        new() { Key = "custom", Name = "Własny adres XML/XML.GZ" }
    ];
    public ObservableCollection<PlayerTrackOption> AudioTracks { get; } = [];
    public ObservableCollection<PlayerTrackOption> SubtitleTracks { get; } = [];
    /// <summary>
    /// Proxy settings. The port is kept as text (default "1080"), and "SOCKS5" is both the default
    /// type and the first entry of ProxyTypeOptions.
    /// </summary>
    private string _selectedProxyType = "SOCKS5";
    private string _proxyHost = string.Empty;
    private string _proxyPort = "1080";
    private string _proxyUsername = string.Empty;
    private string _proxyPassword = string.Empty;
    private string _proxyStatusText = string.Empty;
    public IReadOnlyList<string> ProxyTypeOptions { get; } = ["SOCKS5", "HTTP"];
    private string _tmdbApiKey = string.Empty;
    private string _vodDetailTitle = string.Empty;
    private string _vodDetailMeta = string.Empty;
    private string _vodDetailDirector = string.Empty;
    private string _vodDetailOverview = string.Empty;

    public ObservableCollection<TmdbCastMember> VodDetailCast { get; } = new();

    private string _vodSeekPreviewText = string.Empty;

    private string _selectedVodKind = "Filmy";
    private string _vodListMode = "Katalog";
    private string _vodSearchText = string.Empty;
    private string _vodStats = "VOD: 0";
    private string _vodPaginationStatus = string.Empty;
    private string _vodElapsedText = "00:00";
    private string _vodRemainingText = "--:--";
    private string _vodBreadcrumb = string.Empty;
    /// <summary>
    /// VOD progress is keyed without regard to case, like the channel lookups above, so keys
    /// differing only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, VodWatchProgress> _vodWatchProgressByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _vodRecentKeys = [];
    private readonly List<VodItemViewModel> _categoryVodItems = [];
    private readonly List<VodItemViewModel> _filteredVodItems = [];
    private readonly List<XtreamCategory> _allVodCategoriesRaw = [];
    private readonly Dictionary<string, string> _vodCategoryNamesById = new(StringComparer.OrdinalIgnoreCase);
    private string _vodLoadedKind = string.Empty;

    private readonly List<VodItemViewModel> _fullVodCatalog = [];
    private string _fullVodCatalogKind = string.Empty;
    /// <summary>
    /// VOD limits. The two threshold values are in seconds, and they are doubles so they compare
    /// directly with fractional playback positions.
    /// </summary>
    private const int VodRecentLimit = 30;
    private const int VodPageSize = 200;
    private const double VodResumeMinimumSeconds = 30;
    private const double VodCompletedThresholdSeconds = 60;
    private bool _isVodMode;
    private bool _suppressVodCategoryReload;
    private bool _suppressVodSeek;
    private bool _vodSeekDragging;
    private bool _vodSeekInProgress;
    /// <summary>
    /// These counters, unlike the token sources, start at zero rather than null.
    /// </summary>
    private int _vodCatalogLoadGeneration;
    private int _vodItemsLoadGeneration;
    private CancellationTokenSource? _vodCatalogLoadCancellation;
    private bool _vodSeekPreviewVisible;
    /// <summary>
    /// "Filmy" and "Katalog" are the initial values of _selectedVodKind and _vodListMode, so each
    /// default selection is the first entry of its list.
    /// </summary>
    public IReadOnlyList<string> VodKinds { get; } = ["Filmy", "Seriale"];
    public IReadOnlyList<string> VodListModes { get; } =
        ["Katalog", "Ostatnio oglądane"];
    public ObservableCollection<XtreamCategory> VodCategories { get; } = [];
    public ObservableCollection<VodItemViewModel> VodItems { get; } = [];
    public ObservableCollection<VodItemViewModel> VodRecentItems { get; } = [];
    private bool _vodResumePending;
    private XtreamCategory? _selectedVodCategory;
    private RegionFilter? _selectedVodRegion;
    private double _vodSeekProgress;
    private double _vodDurationSeconds;
    private bool _vodDetailVisible;
    private bool _vodDetailLoading;
    private RelayCommand? _closeVodDetailCommand;
    private int _vodPageIndex;
    private int _vodTotalPages;
    private VodItemViewModel? _selectedVodItem;
    private VodItemViewModel? _nowPlayingVodItem;
    private VodItemViewModel? _currentVodSeries;
    private bool _isVodEpisodeList;
    private CancellationTokenSource? _vodProgressSyncCancellation;
    private CancellationTokenSource? _vodOverlayCancellation;
    private CancellationTokenSource? _vodLoadCancellation;
    private CancellationTokenSource? _vodLoadDebounceCancellation;
    private CancellationTokenSource? _vodDetailCts;
    private string? _vodDetailPosterUrl;
    private string? _vodDetailBackdropUrl;
    private CancellationTokenSource? _vodPosterCts;
    private string? _vodLoadedCategoryId;

    /// <summary>
    /// Wires the view model up in a fixed order. It stores the services, attaches the two event
    /// handlers, builds RegionFilters, creates every command, and finally calls
    /// InitializeVodCommands. The command lambdas capture this instance and run only when invoked.
    /// As a result, their predicates read state at evaluation time, not at construction time.
    /// </summary>
    public MainViewModel(
        ConfigService configService,
        XtreamApiService xtreamApiService,
        EpgService epgService,
        M3uPlaylistService m3uPlaylistService,
        PortalService portalService,
        MachineIdService machineIdService,
        TmdbService tmdbService,
        IMpvPlayer player,
        IptvNetworkService networkService,
        IAppLogger logger)
    {
        _configService = configService;
        _xtreamApiService = xtreamApiService;
        _epgService = epgService;
        _m3uPlaylistService = m3uPlaylistService;
        _portalService = portalService;
        _machineIdService = machineIdService;
        _tmdbService = tmdbService;
        _networkService = networkService;
        _player = player;
        _logger = logger;
        // Subscribing adds this instance to each service's event invocation list. As long as the
        // player or the network service is alive, this view model stays reachable through those
        // delegates.
        _player.ErrorOccurred += OnPlayerError;
        _networkService.HostBlocked += OnHostBlocked;

        // The "all" entry is built inline because it has no CountryPrefix; every other entry goes
        // through Country. Each stripe value is a hex color string, and list order is display
        // order, with "all" first.
        RegionFilters =
        [
            new RegionFilter { Key = "all", Name = "Wszystkie kraje", FlagStripe1 = "#F8FAFC", FlagStripe2 = "#E5E7EB", FlagStripe3 = "#CBD5E1" },
            Country("pl", "Polska", "PL", "#FFFFFF", "#FFFFFF", "#DC143C"),
            Country("uk", "UK / Anglia", "UK", "#012169", "#FFFFFF", "#C8102E"),
            Country("de", "Niemcy", "DE", "#000000", "#DD0000", "#FFCE00"),
            Country("fr", "Francja", "FR", "#0055A4", "#FFFFFF", "#EF4135"),
            Country("es", "Hiszpania", "ES", "#AA151B", "#F1BF00", "#AA151B"),
            Country("it", "Włochy", "IT", "#009246", "#FFFFFF", "#CE2B37"),
            Country("pt", "Portugalia", "PT", "#006600", "#FF0000", "#FFCC00"),
            Country("nl", "Holandia", "NL", "#AE1C28", "#FFFFFF", "#21468B"),
            Country("be", "Belgia", "BE", "#000000", "#FAE042", "#ED2939"),
            Country("ch", "Szwajcaria", "CH", "#D52B1E", "#FFFFFF", "#D52B1E"),
            Country("at", "Austria", "AT", "#ED2939", "#FFFFFF", "#ED2939"),
            Country("cz", "Czechy", "CZ", "#FFFFFF", "#11457E", "#D7141A"),
            Country("sk", "Słowacja", "SK", "#FFFFFF", "#0B4EA2", "#EE1C25"),
            Country("hu", "Węgry", "HU", "#CE2939", "#FFFFFF", "#477050"),
            Country("ro", "Rumunia", "RO", "#002B7F", "#FCD116", "#CE1126"),
            Country("bg", "Bułgaria", "BG", "#FFFFFF", "#00966E", "#D62612"),
            Country("gr", "Grecja", "GR", "#0D5EAF", "#FFFFFF", "#0D5EAF"),
            Country("tr", "Turcja", "TR", "#E30A17", "#FFFFFF", "#E30A17"),
            Country("ua", "Ukraina", "UA", "#005BBB", "#005BBB", "#FFD500"),
            Country("ru", "Rosja", "RU", "#FFFFFF", "#0039A6", "#D52B1E"),
            Country("lt", "Litwa", "LT", "#FDB913", "#006A44", "#C1272D"),
            Country("lv", "Łotwa", "LV", "#9E3039", "#FFFFFF", "#9E3039"),
            Country("ee", "Estonia", "EE", "#4891D9", "#000000", "#FFFFFF"),
            Country("se", "Szwecja", "SE", "#006AA7", "#FECC00", "#006AA7"),
            Country("no", "Norwegia", "NO", "#BA0C2F", "#FFFFFF", "#00205B"),
            Country("dk", "Dania", "DK", "#C60C30", "#FFFFFF", "#C60C30"),
            Country("fi", "Finlandia", "FI", "#FFFFFF", "#002F6C", "#FFFFFF"),
            Country("ie", "Irlandia", "IE", "#169B62", "#FFFFFF", "#FF883E"),
            Country("us", "USA", "US", "#B22234", "#FFFFFF", "#3C3B6E"),
            Country("ca", "Kanada", "CA", "#D52B1E", "#FFFFFF", "#D52B1E"),
            Country("mx", "Meksyk", "MX", "#006847", "#FFFFFF", "#CE1126"),
            Country("br", "Brazylia", "BR", "#009B3A", "#FFDF00", "#002776"),
            Country("ar", "Argentyna", "AR", "#74ACDF", "#FFFFFF", "#74ACDF"),
            Country("cl", "Chile", "CL", "#0039A6", "#FFFFFF", "#D52B1E"),
            Country("co", "Kolumbia", "CO", "#FCD116", "#003893", "#CE1126"),
            Country("au", "Australia", "AU", "#012169", "#FFFFFF", "#E4002B"),
            Country("nz", "Nowa Zelandia", "NZ", "#00247D", "#FFFFFF", "#CC142B"),
            Country("cn", "Chiny", "CN", "#DE2910", "#FFDE00", "#DE2910"),
            Country("jp", "Japonia", "JP", "#FFFFFF", "#BC002D", "#FFFFFF"),
            Country("kr", "Korea", "KR", "#FFFFFF", "#CD2E3A", "#0047A0"),
            Country("in", "Indie", "IN", "#FF9933", "#FFFFFF", "#138808"),
            Country("pk", "Pakistan", "PK", "#FFFFFF", "#01411C", "#01411C"),
            Country("ir", "Iran", "IR", "#239F40", "#FFFFFF", "#DA0000"),
            Country("il", "Izrael", "IL", "#FFFFFF", "#0038B8", "#FFFFFF"),
            Country("sa", "Arabia Saudyjska", "SA", "#006C35", "#FFFFFF", "#006C35"),
            Country("ae", "ZEA", "AE", "#00732F", "#FFFFFF", "#000000"),
            Country("qa", "Katar", "QA", "#8A1538", "#FFFFFF", "#8A1538"),
            Country("eg", "Egipt", "EG", "#CE1126", "#FFFFFF", "#000000"),
            Country("ma", "Maroko", "MA", "#C1272D", "#006233", "#C1272D"),
            Country("tn", "Tunezja", "TN", "#E70013", "#FFFFFF", "#E70013"),
            Country("za", "RPA", "ZA", "#007A4D", "#FFFFFF", "#DE3831"),
        ];

        // The leading underscore discards the command parameter, so each of these commands behaves
        // the same whatever the view passes.
        SaveConfigCommand = new AsyncRelayCommand(_ => SaveConfigAsync());
        SaveAccountProfileCommand = new AsyncRelayCommand(_ => SaveAccountProfileAsync());
        SaveProfileCommand = new AsyncRelayCommand(_ => SaveProfileAsync());
        // Load and Delete are enabled only when SelectedProfileName has a non-blank value. A name
        // of "   " counts as blank, so both commands stay disabled.
        LoadProfileCommand = new AsyncRelayCommand(_ => LoadProfileAsync(), _ => !string.IsNullOrWhiteSpace(SelectedProfileName));
        DeleteProfileCommand = new AsyncRelayCommand(_ => DeleteProfileAsync(), _ => !string.IsNullOrWhiteSpace(SelectedProfileName));
        // Connection test, proxy test and refresh all share the !IsBusy predicate, so none of them
        // can be started while IsBusy is true.
        TestConnectionCommand = new AsyncRelayCommand(_ => TestConnectionAsync(), _ => !IsBusy);
        TestProxyCommand = new AsyncRelayCommand(_ => TestProxyAsync(), _ => !IsBusy);
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !IsBusy);
        // Unlike other loads, this one passes forceRefresh: true. It needs a selected channel, and
        // it stays disabled while an EPG load is in progress, so it cannot overlap a running load.
        RefreshEpgCommand = new AsyncRelayCommand(_ => LoadEpgForSelectedChannelAsync(forceRefresh: true), _ => SelectedChannel is not null && !IsEpgBusy);
        // Passes PlayChannelAsync as a method group, so the raw parameter reaches it. The command
        // is enabled when a channel is selected, when one is playing, or when the parameter itself
        // is a ChannelItemViewModel. A row button that passes its own item therefore works with
        // nothing selected.
        PlaySelectedChannelCommand = new AsyncRelayCommand(PlayChannelAsync, item => SelectedChannel is not null || _nowPlayingChannel is not null || item is ChannelItemViewModel);
        StopCommand = new AsyncRelayCommand(_ => StopAsync());
        PauseResumeCommand = new AsyncRelayCommand(_ => PauseResumeAsync());
        // Recording is allowed only in TV mode, and only when a channel is either selected or
        // already playing.
        ToggleRecordingCommand = new AsyncRelayCommand(_ => ToggleRecordingAsync(), _ => IsTvMode && (SelectedChannel is not null || _nowPlayingChannel is not null));
        // Each toggle flips the current value of the property through its setter, so any logic in
        // that setter runs on every press.
        ToggleFullscreenCommand = new RelayCommand(_ => IsPlayerFullscreen = !IsPlayerFullscreen);
        CaptureScreenshotCommand = new AsyncRelayCommand(_ => CaptureScreenshotAsync());
        SeekToTimeshiftStartCommand = new AsyncRelayCommand(_ => SeekToTimeshiftStartAsync());
        BrowseTimeshiftDirectoryCommand = new RelayCommand(_ => BrowseTimeshiftDirectory());
        BrowseExternalSubtitleCommand = new RelayCommand(_ => BrowseExternalSubtitle());
        AddExternalSubtitleCommand = new AsyncRelayCommand(_ => AddExternalSubtitleAsync(), _ => !string.IsNullOrWhiteSpace(ExternalSubtitlePath));
        GoLiveCommand = new AsyncRelayCommand(_ => GoLiveAsync());
        TogglePlayerSettingsCommand = new RelayCommand(_ => IsPlayerSettingsOpen = !IsPlayerSettingsOpen);
        ToggleVolumePopupCommand = new RelayCommand(_ => ToggleVolumePopup());
        ToggleMuteCommand = new RelayCommand(_ => ToggleMute());
        ToggleAudioTrackPopupCommand = new RelayCommand(_ => ToggleAudioTrackPopup());
        ToggleSubtitleTrackPopupCommand = new RelayCommand(_ => ToggleSubtitleTrackPopup());
        // The view passes the offset in seconds as text, e.g. "-10" or "30".
        SeekMediaRelativeCommand = new AsyncRelayCommand(parameter => SeekMediaRelativeAsync(Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture)));
        // Like PlayChannelAsync, ToggleFavoriteAsync is passed as a method group and receives the
        // parameter unchanged.
        ToggleFavoriteCommand = new AsyncRelayCommand(ToggleFavoriteAsync);
        ToggleSettingsCommand = new RelayCommand(_ => IsSettingsOpen = !IsSettingsOpen);
        ToggleAccountInfoCommand = new RelayCommand(_ => IsAccountInfoOpen = !IsAccountInfoOpen);
        SaveFavoritesAsCustomGroupCommand = new AsyncRelayCommand(_ => SaveFavoritesAsCustomGroupAsync());
        // Pairing and portal sync share the busy guard with the connection commands.
        PairWithPortalCommand = new AsyncRelayCommand(_ => PairWithPortalAsync(), _ => !IsBusy);
        SyncPortalListsCommand = new AsyncRelayCommand(_ => SyncPortalListsAsync(), _ => !IsBusy);
        AddSelectedToCustomGroupCommand = new AsyncRelayCommand(_ => AddSelectedToCustomGroupAsync(), _ => SelectedChannel is not null);
        // The single-step and ten-step commands share the same predicates. With _totalPages = 3,
        // index 0 enables only the forward commands, and index 2 enables only the backward ones.
        // With _totalPages = 0 both directions are off, because 0 < -1 is false. At index 1 of 3,
        // NextTenPages is enabled even though ten pages forward overshoots, so limiting the move
        // falls to MoveChannelPage.
        PreviousPageCommand = new RelayCommand(_ => MoveChannelPage(-1), _ => _currentPageIndex > 0);
        NextPageCommand = new RelayCommand(_ => MoveChannelPage(1), _ => _currentPageIndex < _totalPages - 1);
        PreviousTenPagesCommand = new RelayCommand(_ => MoveChannelPage(-10), _ => _currentPageIndex > 0);
        NextTenPagesCommand = new RelayCommand(_ => MoveChannelPage(10), _ => _currentPageIndex < _totalPages - 1);
        DismissPortalAlertCommand = new RelayCommand(_ => HidePortalAlert());
        OpenPortalSettingsCommand = new RelayCommand(_ => OpenPortalSettings());
        RetryPortalLicenseCommand = new AsyncRelayCommand(_ => RetryPortalLicenseAsync());
        TogglePortalAlertDetailsCommand = new RelayCommand(_ => IsPortalAlertDetailsVisible = !IsPortalAlertDetailsVisible);
        // Runs after all services are stored and all TV commands exist, so the VOD commands it
        // sets up can rely on both.
        InitializeVodCommands();
    }

    /// <summary>
    /// Maps its arguments one-to-one onto a RegionFilter. The prefix goes into CountryPrefix, which
    /// the inline "all" entry leaves unset.
    /// </summary>
    private static RegionFilter Country(string key, string name, string prefix, string stripe1, string stripe2, string stripe3)
    {
        return new RegionFilter
        {
            Key = key,
            Name = name,
            CountryPrefix = prefix,
            FlagStripe1 = stripe1,
            FlagStripe2 = stripe2,
            FlagStripe3 = stripe3
        };
    }

    /// <summary>
    /// Get-only, so these commands can only be assigned in the constructor, and the view always
    /// binds to the same instance.
    /// </summary>
    public AsyncRelayCommand SaveConfigCommand { get; }
    public AsyncRelayCommand SaveAccountProfileCommand { get; }
    public AsyncRelayCommand SaveProfileCommand { get; }
    public AsyncRelayCommand LoadProfileCommand { get; }
    public AsyncRelayCommand DeleteProfileCommand { get; }
    public AsyncRelayCommand TestConnectionCommand { get; }
    public AsyncRelayCommand TestProxyCommand { get; }
}
