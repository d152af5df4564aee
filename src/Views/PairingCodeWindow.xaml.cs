/*
 * Dialog that shows a pairing code both as text and as a QR image. The QR encodes the portal's
 * pair page with the escaped code and is fetched as a bitmap from a public QR-code web service.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace IptvWpf.Views;

public partial class PairingCodeWindow : Window
{
    public PairingCodeWindow(string portalUrl, string code)
    {
        InitializeComponent();
        // Trailing slashes are trimmed so that appending "/pair" gives no double slash. A blank
        // portal URL falls back to a fixed default.
        var baseUrl = string.IsNullOrWhiteSpace(portalUrl) ? "https://portal.example" : portalUrl.Trim().TrimEnd('/');
        InstructionText.Text = "Zeskanuj QR telefonem (otworzy " + baseUrl + "/pair z kodem) albo wpisz kod recznie po zalogowaniu:";
        CodeText.Text = code;
        var pairUrl = baseUrl + "/pair?code=" + Uri.EscapeDataString(code);
        // The whole pair URL is escaped again, so its own ? and = reach the service as data.
        var qrUrl = "https://api.qrserver.com/v1/create-qr-code/?size=400x400&ecc=H&qzone=4&bgcolor=ffffff&color=111827&data=" + Uri.EscapeDataString(pairUrl);
        QrImage.Source = new BitmapImage(new Uri(qrUrl));
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
