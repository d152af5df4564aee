/*
 * Shows a window laid exactly over its owner, at least 640 by 480 units, and moves it again
 * whenever the owner moves, resizes or changes state. ShowForOwner subscribes those handlers, and
 * OnClosed removes them so that the owner's events no longer reach a closed alert.
 */
using System;
using System.Windows;

namespace IptvWpf.Views;

public partial class PortalAlertWindow : Window
{
    private Window? _ownerWindow;

    public PortalAlertWindow()
    {
        InitializeComponent();
    }

    public void ShowForOwner(Window owner)
    {
        // Kept for AlignToOwner and for unsubscribing in OnClosed.
        _ownerWindow = owner;
        Owner = owner;
        // Aligned before Show so the window first appears already in place.
        AlignToOwner();
        owner.LocationChanged += OwnerLayoutChanged;
        owner.SizeChanged += OwnerLayoutChanged;
        owner.StateChanged += OwnerLayoutChanged;
        Show();
        // Topmost is set after Show, then the window is activated and focused so it comes up above
        // other windows.
        Topmost = true;
        Activate();
        Focus();
    }

    public void AlignToOwner()
    {
        if (_ownerWindow is null)
        {
            return;
        }

        // While the owner is maximized, its Left and Top hold the restore position, so the corner
        // of its content on screen is taken instead (in pixels, turned into WPF units).
        var corner = _ownerWindow.WindowState == WindowState.Maximized
            ? PresentationSource.FromVisual(_ownerWindow)!.CompositionTarget.TransformFromDevice.Transform(_ownerWindow.PointToScreen(new Point(0, 0)))
            : new Point(_ownerWindow.Left, _ownerWindow.Top);
        Left = corner.X;
        Top = corner.Y;
        // The owner's rendered size is used but never less than 640 by 480, so over a smaller
        // owner the alert extends right and down past it.
        Width = Math.Max(640, _ownerWindow.ActualWidth);
        Height = Math.Max(480, _ownerWindow.ActualHeight);
    }

    private void OwnerLayoutChanged(object? sender, EventArgs e)
    {
        AlignToOwner();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_ownerWindow is not null)
        {
            _ownerWindow.LocationChanged -= OwnerLayoutChanged;
            _ownerWindow.SizeChanged -= OwnerLayoutChanged;
            _ownerWindow.StateChanged -= OwnerLayoutChanged;
        }

        base.OnClosed(e);
    }
}
