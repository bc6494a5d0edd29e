/*
 * Hosts a WebView2 browser in a collapsible WPF panel for parcel-tracking pages, either an
 * official page shown at once or a fallback source loaded hidden. Start checks the address against
 * one of two host allow-lists, resets state through Stop and begins navigation, creating the
 * WebView2 core on first use. Navigation events keep the view on the allowed hosts and record
 * whether the latest navigation ended ready or failed. Poll reads those flags and runs a script
 * only on a ready page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

internal sealed class ParcelBrowser
{
    private const string OfficialTitle = "京东物流官网 · 请在官网页面查看物流轨迹。";
    private const string OfficialFailure = "京东物流官网加载失败。请返回快递查询后重试。";
    internal DockPanel Panel { get; private set; }
    private readonly TextBlock status;
    private readonly WebView2CompositionControl view = new WebView2CompositionControl();
    private readonly string profile;
    private Task initialization;
    /// <summary>
    /// Incremented by every Stop; a BeginNavigation whose captured value no longer matches skips
    /// navigating and reporting failure.
    /// </summary>
    private int generation;
    /// <summary>
    /// Id of the latest started navigation; completions carrying any other id are ignored.
    /// </summary>
    private ulong navigation;
    /// <summary>
    /// Active holds from BeginNavigation until the next Stop; official selects the allow-list and
    /// status texts.
    /// </summary>
    private bool active, ready, failed, official;

    internal ParcelBrowser(string profile)
    {
        this.profile = profile;
        Panel = new DockPanel
        {
            Visibility = Visibility.Collapsed,
            Background = Brushes.White
        };
        var header = new DockPanel
        {
            Background = new SolidColorBrush(Color.FromRgb(238, 242, 255)),
            Margin = new Thickness(0, 0, 0, 1)
        };
        DockPanel.SetDock(header, Dock.Top);
        var back = new Button
        {
            Content = "返回快递查询",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(12, 6, 12, 6)
        };
        // Only hides the panel; active stays set, so navigation and polling carry on.
        back.Click += delegate { Panel.Visibility = Visibility.Collapsed; };
        DockPanel.SetDock(back, Dock.Right);
        header.Children.Add(back);
        status = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(22, 32, 90)),
            Margin = new Thickness(16, 8, 4, 8),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        header.Children.Add(status);
        Panel.Children.Add(header);
        Panel.Children.Add(view);
    }

    private static bool Allowed(string address)
    {
        Uri uri; if (!Uri.TryCreate(address, UriKind.Absolute, out uri)
            || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort) return false;
        string host = uri.IdnHost;
        // The suffix includes the leading dot, so only real subdomains match, not hosts that
        // merely end in the same letters.
        return host == "baidu.com" || host.EndsWith(".baidu.com", StringComparison.Ordinal)
            || host == "danniao.sto.cn";
    }

    private static bool OfficialAllowed(string address)
    {
        Uri uri;
        return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort && uri.IdnHost == "www.jdl.com";
    }

    private async Task Initialize()
    {
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
            null, profile, null);
        await view.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = view.CoreWebView2;
        // A native logistics query must not reveal a developer console or page-command surface.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsWebMessageEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        // Every new window is suppressed; in official mode a user-initiated one to the official
        // host opens in this view instead.
        core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            if (active && official && e.IsUserInitiated && OfficialAllowed(e.Uri))
                core.Navigate(e.Uri);
        };
        core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e)
        {
            e.Cancel = true; // this page must never produce a downloaded document.
        };
        core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Any navigation, including ones the page starts itself, is cancelled while inactive
            // or off the current mode's allow-list.
            if (!active || !(official ? OfficialAllowed(e.Uri) : Allowed(e.Uri))) { e.Cancel = true; return; }
            // Only the latest navigation's completion may change ready or failed. Completions of
            // earlier or cancelled navigations are ignored from here on, and a failure that one of
            // them left before this navigation started is cleared here.
            navigation = e.NavigationId;
            ready = false; failed = false;
            if (official) status.Text = OfficialTitle;
        };
        core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (active && navigation == e.NavigationId) {
                // An HTTP error such as 404 still counts as ready so the script can read the page;
                // only a failure below 400, such as status 0, sets failed.
                ready = e.IsSuccess || e.HttpStatusCode >= 400;
                failed = !ready;
                if (official && (!e.IsSuccess || e.HttpStatusCode >= 400)) status.Text = OfficialFailure;
            }
        };
    }

    internal void Start(string url, bool showOfficial)
    {
        if (!(showOfficial ? OfficialAllowed(url) : Allowed(url)))
            throw new ArgumentException("物流查询来源无效。");
        // Stop runs first so its generation increment strands any earlier pending BeginNavigation.
        Stop();
        official = showOfficial;
        status.Text = official ? OfficialTitle : "备用来源验证 · 请按页面提示操作，完成后自动读取物流轨迹。";
        BeginNavigation(url);
        // The fallback source stays hidden until the caller calls Show.
        if (official) Show();
    }

    private async void BeginNavigation(string url)
    {
        int serial = generation; active = true;
        try {
            // Concurrent starts share one initialization; only a faulted one is retried.
            if (initialization == null || initialization.IsFaulted) initialization = Initialize();
            await initialization;
            // A Stop during the await changes generation, so the stale URL is not loaded.
            if (serial == generation) view.CoreWebView2.Navigate(url);
        } catch (Exception) {
            // Failures from initialization or Navigate are recorded only for the current
            // generation.
            if (serial == generation) { failed = true; if (official) status.Text = OfficialFailure; }
        }
    }

    internal async Task<string> Poll(string script)
    {
        // Failure is reported before pending, and both replies are JSON text like the result of
        // ExecuteScriptAsync.
        if (failed) return "{\"failed\":true}";
        if (!active || !ready) return "{\"pending\":true}";
        return await view.ExecuteScriptAsync(script);
    }

    internal void Show()
    {
        if (!active) return;
        Panel.Visibility = Visibility.Visible;
        view.Focus();
    }

    internal void Stop()
    {
        generation++; active = false; failed = false; ready = false;
        Panel.Visibility = Visibility.Collapsed;
        // CoreWebView2 is still null while initialization has not finished.
        if (view.CoreWebView2 != null) view.CoreWebView2.Stop();
    }

    internal void Dispose() { view.Dispose(); }
}
