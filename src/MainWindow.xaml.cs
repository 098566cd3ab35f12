/*
 * Imports share links into a node list, measures a selected node's DNS delay through a short-lived
 * probe core, and connects or disconnects the tunnel core. The two CoreManager instances are kept
 * apart: tunnel holds the live connection across clicks, while probe is started and stopped within
 * each DNS test. Closing the window stops both cores and then calls the updater's InstallOnExit.
 * When an acceptance folder is given, each successful connect also writes an acceptance result
 * there. Self-test mode skips the update check so the window can be rendered to a PNG as it is.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVRALIX.Core;
namespace EVRALIX;

public partial class MainWindow : Window
{
    /// <summary>
    /// Folder for the acceptance result file; null means connects write no acceptance result.
    /// </summary>
    private readonly string? acceptance;
    private readonly ClientUpdater updater = new();
    /// <summary>
    /// Two separate managers, so a DNS test can be run and stopped without calling Stop on the
    /// tunnel that carries the connection.
    /// </summary>
    private readonly CoreManager tunnel = new(), probe = new();

    public MainWindow(bool selfTest, string? acceptance = null)
    {
        InitializeComponent();
        this.acceptance = acceptance;
        // The self-test renders the window as it is, without reaching the portal.
        Loaded += async (_, _) => { if (!selfTest && await updater.Check() is { } message) Status.Text = message; };
        Closed += (_, _) => { tunnel.Stop(); probe.Stop(); updater.InstallOnExit(); };
    }

    private void Import(object sender, RoutedEventArgs e)
    {
        int count = 0; string? error = null;
        // TrimEntries removes the '\r' left by Windows line endings, and RemoveEmptyEntries skips
        // blank lines, so only real links reach Parse.
        foreach (string line in Links.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A bad line does not stop the import: later lines are still parsed, and only the
            // message of the last bad line is kept. For example, with three lines of which one is
            // bad, two nodes are added but the status shows that line's error instead of the
            // count.
            try { Nodes.Items.Add(NodeConfig.Parse(line)); count++; }
            catch (FormatException exception) { error = exception.Message; }
        }
        Status.Text = error ?? "已导入 " + count + " 条线路。";
    }

    private async void TestDns(object sender, RoutedEventArgs e)
    {
        if (Nodes.SelectedItem is not Node node) { Status.Text = "请先选择一条线路。"; return; }
        DnsButton.IsEnabled = false;
        try
        {
            int port;
            // Binding loopback port 0 makes the system pick a free UDP port; the socket is closed
            // at once so the probe core can bind that port, and Measure then sends its queries to
            // the same number.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
            Status.Text = "正在测试 DNS 延迟……";
            await probe.Start(node, port);
            Status.Text = node.Name + " 的 DNS 延迟：" + Math.Round(await DnsProbe.Measure(port, node)) + " ms";
        }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { probe.Stop(); DnsButton.IsEnabled = true; }
    }

    private async void Connect(object sender, RoutedEventArgs e)
    {
        // The same button toggles: a click while the tunnel runs only disconnects and never reads
        // the selection.
        if (tunnel.Running) { tunnel.Stop(); ConnectButton.Content = "连接"; Status.Text = "已断开连接。"; return; }
        if (Nodes.SelectedItem is not Node node) { Status.Text = "请先选择一条线路。"; return; }
        // Disabled while Start is awaited, so a second click cannot start another connect before
        // the first finishes.
        ConnectButton.IsEnabled = false;
        try
        {
            Status.Text = "正在连接……";
            await tunnel.Start(node);
            ConnectButton.Content = "断开";
            Status.Text = "已连接：" + node.Name;
            if (acceptance != null)
            {
                // Reached only after Start succeeded; a failed connect writes no acceptance file,
                // and its message goes to the status line instead.
                var result = await Acceptance.Connected();
                Directory.CreateDirectory(acceptance);
                File.WriteAllText(Path.Combine(acceptance, "windows-acceptance.json"), result.ToJsonString());
                Status.Text = "连接验收结果：" + result["result"];
            }
        }
        catch (Exception exception) { Status.Text = exception.Message; }
        finally { ConnectButton.IsEnabled = true; }
    }

    public void RenderSelfTest(string directory)
    {
        Directory.CreateDirectory(directory);
        var content = (FrameworkElement)Content;
        // Width and height are rounded up so a fractional layout size is not cut off; 96 DPI maps
        // one device-independent unit to one pixel.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(Path.Combine(directory, "windows-ui-test.png"))) png.Save(file);
        // The JSON pairs the PASS result with the running client version.
        File.WriteAllText(Path.Combine(directory, "windows-ui-test.json"), JsonSerializer.Serialize(new { result = "PASS", version = ClientUpdater.CurrentVersion }));
    }
}
