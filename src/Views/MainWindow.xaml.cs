/*
 * Code-behind that connects the main window's controls to MainViewModel in both directions. Mouse
 * and keyboard input from WPF controls and from the hosted Windows Forms video panel becomes
 * view-model commands and calls. View-model PropertyChanged notifications come back to switch
 * fullscreen, move the program overlay popup, open or close the portal alert window, swap the
 * TV/VOD layout and refill the password boxes. Window_Loaded passes the video panel handle to the
 * view model before awaiting its initialization. Fullscreen entry saves layout and window geometry
 * into fields that only the exit path restores, so the two branches must stay paired.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using IptvWpf.ViewModels;
using FormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;
using FormsKeys = System.Windows.Forms.Keys;
using FormsMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using FormsScreen = System.Windows.Forms.Screen;

namespace IptvWpf.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Set while this window writes the view model's password into the box, so that
    /// PasswordInput_PasswordChanged does not write the same value back.
    /// </summary>
    private bool _syncingPassword;
    private bool _syncingProxyPassword;
    /// <summary>
    /// The _normal* fields are filled only when fullscreen is entered and read back when it is
    /// left; before the first entry they hold default values.
    /// </summary>
    private GridLength _normalChannelWidth;
    private GridLength _normalSplitterWidth;
    private Thickness _normalContentMargin;
    private WindowState _normalWindowState;
    private WindowStyle _normalWindowStyle;
    private ResizeMode _normalResizeMode;
    private bool _normalTopmost;
    private double _normalLeft;
    private double _normalTop;
    private double _normalWidth;
    private double _normalHeight;
    /// <summary>
    /// Time of the last mouse move passed on to the view model. It starts at MinValue so that the
    /// first move always passes the 150 ms throttle.
    /// </summary>
    private DateTime _lastOverlayMouseMove = DateTime.MinValue;
    /// <summary>
    /// Holds the alert window only while it is open. It is cleared whether this window closes the
    /// alert or the alert closes itself.
    /// </summary>
    private PortalAlertWindow? _portalAlertWindow;
    /// <summary>
    /// True while a VOD seek commit is being awaited, so a second DragCompleted that arrives in the
    /// meantime is ignored.
    /// </summary>
    private bool _vodSeekCommitPending;
    private bool _tvSeekCommitPending;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // The overlay popup is positioned by PlaceProgramOverlay, not by a standard placement
        // mode.
        ProgramOverlayPopup.CustomPopupPlacementCallback = PlaceProgramOverlay;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The video panel is a Windows Forms control, so its handle and events are wired here with
        // Forms event types. The handle is passed before InitializeAsync runs.
        _viewModel.SetVideoHostHandle(VideoPanel.Handle);
        VideoPanel.DoubleClick += (_, _) => TogglePlayerFullscreen();
        VideoPanel.MouseEnter += VideoPanel_MouseEnter;
        VideoPanel.MouseMove += VideoPanel_MouseMove;
        VideoPanel.MouseLeave += VideoPanel_MouseLeave;
        VideoPanel.KeyDown += VideoPanel_KeyDown;
        await _viewModel.InitializeAsync();
        UpdatePlayerLayoutForMode();
        // PasswordBox.Password cannot be data-bound, so both boxes are filled by hand once
        // initialization has finished.
        PasswordInput.Password = _viewModel.Password;
        ProxyPasswordInput.Password = _viewModel.ProxyPassword;
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The close is not cancelled, so the window keeps closing while the stop command runs.
        await _viewModel.StopCommand.ExecuteAsync(null);
    }

    private async void ChannelsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The clicked item is found by walking up from the element under the pointer. A double
        // click that misses every item falls back to the current selection, and with no selection
        // nothing happens.
        var channel = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as ChannelItemViewModel ?? _viewModel.SelectedChannel;
        if (channel is null)
        {
            return;
        }

        await _viewModel.PlaySelectedChannelCommand.ExecuteAsync(channel);
    }

    private void TvSeekBar_DragStarted(object? sender, EventArgs e)
    {
        _viewModel.BeginTvSeekDrag();
    }

    private async void TvSeekBar_DragCompleted(object? sender, EventArgs e)
    {
        // Later drag completions do nothing while a commit is in flight. The flag is cleared in
        // finally, so a commit that throws does not block future seeks.
        if (_tvSeekCommitPending)
        {
            return;
        }

        _tvSeekCommitPending = true;
        try
        {
            // The value comes from the sender when it is a SeekBar, otherwise from TvSeekSlider.
            var value = sender is Controls.SeekBar slider ? slider.Value : TvSeekSlider.Value;
            await _viewModel.CommitTvSeekAsync(value);
        }
        finally
        {
            _tvSeekCommitPending = false;
        }
    }

    private void VodSeekBar_DragStarted(object? sender, EventArgs e)
    {
        _viewModel.BeginVodSeekDrag();
    }

    private async void VodSeekBar_DragCompleted(object? sender, EventArgs e)
    {
        if (_vodSeekCommitPending)
        {
            return;
        }

        _vodSeekCommitPending = true;
        try
        {
            var value = sender is Controls.SeekBar slider ? slider.Value : VodSeekSlider.Value;
            await _viewModel.CommitVodSeekAsync(value);
        }
        finally
        {
            _vodSeekCommitPending = false;
        }
    }

    private void VodSeekSlider_PreviewMouseMove(object? sender, MouseEventArgs e)
    {
        // The preview updates only while the left button is held on a slider that has been
        // measured (width above zero).
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (sender is not Controls.SeekBar slider)
        {
            return;
        }

        var position = e.GetPosition(slider);
        if (slider.ActualWidth <= 0)
        {
            return;
        }

        // The pointer X becomes a 0–100 percent. For a slider 400 wide, X=100 gives 25, and a
        // pointer past either end clamps to 0 or 100.
        var percent = Math.Clamp(position.X / slider.ActualWidth * 100, 0, 100);
        _viewModel.UpdateVodSeekPreview(percent);
        if (VodSeekPreviewLabel != null)
        {
            // The label is centred on the pointer but kept inside the slider, using 48 as its
            // width until it has been measured. With a slider 400 wide and a label 48 wide, X=10
            // gives -14, clamped to 0, and X=390 gives 366, clamped to 352.
            var labelWidth = VodSeekPreviewLabel.ActualWidth > 0 ? VodSeekPreviewLabel.ActualWidth : 48;
            var leftMargin = Math.Clamp(position.X - labelWidth / 2, 0, Math.Max(0, slider.ActualWidth - labelWidth));
            VodSeekPreviewLabel.Margin = new Thickness(leftMargin, 0, 0, 2);
        }
    }

    private void VodSeekSlider_LostMouseCapture(object? sender, MouseEventArgs e)
    {
    }

    private async void VodList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as VodItemViewModel ?? _viewModel.SelectedVodItem;
        if (item is null)
        {
            return;
        }

        // Items that can be browsed are opened as a list, and all other items are played.
        if (item.IsBrowsable)
        {
            await _viewModel.OpenSelectedVodCommand.ExecuteAsync(item);
        }
        else
        {
            await _viewModel.PlaySelectedVodCommand.ExecuteAsync(item);
        }
    }

    /// <summary>
    /// Returns the nearest node of type T, starting with source itself and moving up the visual
    /// tree. It returns null for a null source or when the root is reached without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T typed)
            {
                return typed;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Skips changes made by ViewModel_PropertyChanged, which would otherwise echo the value
        // back into the view model.
        if (_syncingPassword)
        {
            return;
        }

        _viewModel.Password = PasswordInput.Password;
    }
    private void ProxyPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingProxyPassword)
        {
            return;
        }

        _viewModel.ProxyPassword = ProxyPasswordInput.Password;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape or F11 leaves fullscreen, and F11 alone enters it. Any other key, or Escape
        // outside fullscreen, is left unhandled.
        if ((e.Key == Key.Escape || e.Key == Key.F11) && _viewModel.IsPlayerFullscreen)
        {
            _viewModel.IsPlayerFullscreen = false;
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F11)
        {
            _viewModel.IsPlayerFullscreen = true;
            e.Handled = true;
        }
    }

    private void VideoPanel_KeyDown(object? sender, FormsKeyEventArgs e)
    {
        // Same key rules as Window_PreviewKeyDown, for keys raised by the Forms video panel.
        if ((e.KeyCode == FormsKeys.Escape || e.KeyCode == FormsKeys.F11) && _viewModel.IsPlayerFullscreen)
        {
            _viewModel.IsPlayerFullscreen = false;
            e.Handled = true;
            return;
        }

        if (e.KeyCode == FormsKeys.F11)
        {
            _viewModel.IsPlayerFullscreen = true;
            e.Handled = true;
        }
    }

    private void PlayerBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only the second click of a double click toggles fullscreen. Single clicks stay
        // unhandled.
        if (e.ClickCount != 2)
        {
            return;
        }

        TogglePlayerFullscreen();
        e.Handled = true;
    }

    private void PlayerBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        _viewModel.ShowProgramOverlayTemporarily();
    }

    private void PlayerBorder_MouseMove(object sender, MouseEventArgs e)
    {
        ShowOverlayFromMouseActivity();
    }

    private void VideoPanel_MouseEnter(object? sender, EventArgs e)
    {
        _viewModel.ShowProgramOverlayTemporarily();
    }

    private void VideoPanel_MouseMove(object? sender, FormsMouseEventArgs e)
    {
        ShowOverlayFromMouseActivity();
    }

    private void VideoPanel_MouseLeave(object? sender, EventArgs e)
    {
        _viewModel.HideProgramOverlayAfterDelay();
    }

    private void PlayerBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        _viewModel.HideProgramOverlayAfterDelay();
    }

    private void PlayerBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RepositionProgramOverlay();
    }

    private void VolumeButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The first click of a double click already toggles the popup (ClickCount 1). The second
        // click then toggles mute without toggling the popup again.
        if (e.ClickCount >= 2)
        {
            _viewModel.ToggleMute();
            e.Handled = true;
            return;
        }

        _viewModel.ToggleVolumePopup();
        e.Handled = true;
    }

    private void VolumePopup_MouseMove(object sender, MouseEventArgs e)
    {
        ShowOverlayFromMouseActivity();
    }

    private void TogglePlayerFullscreen()
    {
        _viewModel.IsPlayerFullscreen = !_viewModel.IsPlayerFullscreen;
    }

    private void ShowOverlayFromMouseActivity()
    {
        var now = DateTime.UtcNow;
        // Moves within 150 ms of the last accepted one are dropped. With moves at 0, 100 and 160
        // ms, only the first and third reach the view model.
        if ((now - _lastOverlayMouseMove).TotalMilliseconds < 150)
        {
            return;
        }

        _lastOverlayMouseMove = now;
        _viewModel.ShowProgramOverlayTemporarily();
        RepositionProgramOverlay();
    }

    private CustomPopupPlacement[] PlaceProgramOverlay(Size popupSize, Size targetSize, Point offset)
    {
        // Puts the popup's left edge on the target's left and its bottom on the target's bottom.
        // For a target 600 high and a popup 120 high, Y is 480. A popup taller than the target is
        // pinned to the top instead.
        return
        [
            new CustomPopupPlacement(new Point(0, Math.Max(0, targetSize.Height - popupSize.Height)), PopupPrimaryAxis.Horizontal)
        ];
    }

    private void RepositionProgramOverlay()
    {
        if (!ProgramOverlayPopup.IsOpen)
        {
            return;
        }

        // Toggling HorizontalOffset between 0 and 0.01 changes a placement property, so the popup
        // positions itself again for the current target size. Background priority lets layout
        // finish first.
        Dispatcher.BeginInvoke(() =>
        {
            ProgramOverlayPopup.HorizontalOffset = ProgramOverlayPopup.HorizontalOffset == 0 ? 0.01 : 0;
        }, DispatcherPriority.Background);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each notification is handled by at most one branch, which returns early.
        if (e.PropertyName == nameof(MainViewModel.IsPlayerFullscreen))
        {
            ApplyPlayerFullscreen(_viewModel.IsPlayerFullscreen);
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.IsProgramOverlayVisible))
        {
            RepositionProgramOverlay();
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.IsPortalAlertVisible))
        {
            UpdatePortalAlertWindow();
            return;
        }

        if (e.PropertyName is nameof(MainViewModel.IsVodMode) or nameof(MainViewModel.IsTvMode))
        {
            UpdatePlayerLayoutForMode();
            return;
        }

        // The box is written only when its value differs. The sync flag keeps the resulting
        // PasswordChanged from writing back.
        if (e.PropertyName == nameof(MainViewModel.Password) && PasswordInput.Password != _viewModel.Password)
        {
            _syncingPassword = true;
            try
            {
                PasswordInput.Password = _viewModel.Password;
            }
            finally
            {
                _syncingPassword = false;
            }
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.ProxyPassword) && ProxyPasswordInput.Password != _viewModel.ProxyPassword)
        {
            _syncingProxyPassword = true;
            try
            {
                ProxyPasswordInput.Password = _viewModel.ProxyPassword;
            }
            finally
            {
                _syncingProxyPassword = false;
            }
        }
    }

    private void UpdatePlayerLayoutForMode()
    {
        // TV mode shows the guide panel and its splitter and gives the guide row 2* with a minimum
        // of 140. VOD mode collapses them, shows the VOD info panel and sets the row to zero
        // height.
        var isTv = _viewModel.IsTvMode;
        EpgPanel.Visibility = isTv ? Visibility.Visible : Visibility.Collapsed;
        VodInfoPanel.Visibility = isTv ? Visibility.Collapsed : Visibility.Visible;
        PlayerEpgSplitter.Visibility = isTv ? Visibility.Visible : Visibility.Collapsed;
        EpgRow.Height = isTv ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        EpgRow.MinHeight = isTv ? 140 : 0;
    }

    private void UpdatePortalAlertWindow()
    {
        if (_viewModel.IsPortalAlertVisible)
        {
            // The video host stays collapsed while the alert is shown. A repeated visible
            // notification re-aligns and activates the existing window rather than opening
            // another.
            VideoHost.Visibility = Visibility.Collapsed;
            if (_portalAlertWindow is null)
            {
                _portalAlertWindow = new PortalAlertWindow
                {
                    DataContext = _viewModel
                };
                _portalAlertWindow.Closed += PortalAlertWindow_Closed;
                _portalAlertWindow.ShowForOwner(this);
            }
            else
            {
                _portalAlertWindow.AlignToOwner();
                _portalAlertWindow.Activate();
            }

            return;
        }

        VideoHost.Visibility = Visibility.Visible;
        if (_portalAlertWindow is not null)
        {
            // Unsubscribing before Close keeps PortalAlertWindow_Closed from running for a close
            // started here.
            _portalAlertWindow.Closed -= PortalAlertWindow_Closed;
            _portalAlertWindow.Close();
            _portalAlertWindow = null;
        }
    }

    private void PortalAlertWindow_Closed(object? sender, EventArgs e)
    {
        // Runs when the alert window closes on its own, so the next alert creates a new window.
        // IsPortalAlertVisible in the view model is not changed here.
        _portalAlertWindow = null;
        VideoHost.Visibility = Visibility.Visible;
    }

    private void ApplyPlayerFullscreen(bool isFullscreen)
    {
        if (isFullscreen)
        {
            // Layout and window geometry are saved before anything is changed. The exit branch
            // restores them.
            _normalChannelWidth = ChannelColumn.Width;
            _normalSplitterWidth = SplitterColumn.Width;
            _normalContentMargin = ContentGrid.Margin;
            _normalWindowState = WindowState;
            _normalWindowStyle = WindowStyle;
            _normalResizeMode = ResizeMode;
            _normalTopmost = Topmost;
            _normalLeft = Left;
            _normalTop = Top;
            _normalWidth = Width;
            _normalHeight = Height;

            HeaderBar.Visibility = Visibility.Collapsed;
            StatusBar.Visibility = Visibility.Collapsed;
            ChannelsPanel.Visibility = Visibility.Collapsed;
            MainSplitter.Visibility = Visibility.Collapsed;
            PlayerEpgSplitter.Visibility = Visibility.Collapsed;
            PlayerControls.Visibility = Visibility.Collapsed;
            EpgPanel.Visibility = Visibility.Collapsed;
            ChannelColumn.Width = new GridLength(0);
            SplitterColumn.Width = new GridLength(0);
            // The player area is moved to column 0 and spans three columns and four rows, so it
            // covers the cells left empty by the hidden panels.
            PlayerArea.SetValue(Grid.ColumnProperty, 0);
            PlayerArea.SetValue(Grid.ColumnSpanProperty, 3);
            PlayerBorder.SetValue(Grid.RowSpanProperty, 4);
            ContentGrid.Margin = new Thickness(0);
            PlayerBorder.Padding = new Thickness(0);
            PlayerBorder.CornerRadius = new CornerRadius(0);

            Topmost = true;
            // The window is set to Normal before the bounds below are assigned, so a maximized
            // window is still resized to exactly cover the monitor.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;

            var hwnd = new WindowInteropHelper(this).Handle;
            // Uses the monitor the window is currently on. Bounds are in pixels, so they are turned
            // into WPF's device-independent units with the window's scaling.
            var screen = FormsScreen.FromHandle(hwnd);
            // At 150% scaling, for example, a 1920×1080 monitor becomes 1280×720 units.
            var fromDevice = PresentationSource.FromVisual(this)!.CompositionTarget.TransformFromDevice;
            var topLeft = fromDevice.Transform(new Point(screen.Bounds.Left, screen.Bounds.Top));
            var size = fromDevice.Transform(new Vector(screen.Bounds.Width, screen.Bounds.Height));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = size.X;
            Height = size.Y;
            Activate();
            return;
        }

        // All panels are shown first, then the mode-dependent layout is applied on top.
        HeaderBar.Visibility = Visibility.Visible;
        StatusBar.Visibility = Visibility.Visible;
        ChannelsPanel.Visibility = Visibility.Visible;
        MainSplitter.Visibility = Visibility.Visible;
        PlayerEpgSplitter.Visibility = Visibility.Visible;
        PlayerControls.Visibility = Visibility.Visible;
        EpgPanel.Visibility = Visibility.Visible;
        // The current mode then hides the guide panel and splitter again in VOD mode.
        UpdatePlayerLayoutForMode();
        ChannelColumn.Width = _normalChannelWidth;
        SplitterColumn.Width = _normalSplitterWidth;
        PlayerArea.SetValue(Grid.ColumnProperty, 2);
        PlayerArea.SetValue(Grid.ColumnSpanProperty, 1);
        PlayerBorder.SetValue(Grid.RowSpanProperty, 1);
        ContentGrid.Margin = _normalContentMargin;
        // Padding and corner radius return to a fixed 8, not to saved values.
        PlayerBorder.Padding = new Thickness(8);
        PlayerBorder.CornerRadius = new CornerRadius(8);

        Topmost = _normalTopmost;
        WindowStyle = _normalWindowStyle;
        ResizeMode = _normalResizeMode;
        // The saved position and size are applied only when the window was Normal before
        // fullscreen. A maximized window simply returns to its maximized state.
        WindowState = _normalWindowState;

        if (_normalWindowState == WindowState.Normal)
        {
            Left = _normalLeft;
            Top = _normalTop;
            Width = _normalWidth;
            Height = _normalHeight;
        }
    }
}
