/*
 * Builds a one-window WPF form whose query button hands the typed address to a ParcelBrowser,
 * which either shows the official site at once or polls a backup source until it answers. The form
 * and the browser's Panel share one Grid cell, and the panel is added last so it draws above the
 * form. All clicks share a single timer variable, so each new query stops the previous poll.
 * Closing the window disposes the browser.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

internal static class App
{
    [STAThread]
    private static void Main()
    {
        // The browser keeps its data in a ParcelBrowser folder under the user's local application
        // data.
        var browser = new ParcelBrowser(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParcelBrowser"));
        var address = new TextBox { Text = "https://www.jdl.com/", Padding = new Thickness(4) };
        var official = new CheckBox { Content = "京东物流官网", IsChecked = true, Margin = new Thickness(0, 8, 0, 8) };
        var query = new Button
        {
            Content = "查询",
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var result = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
        var page = new StackPanel { Margin = new Thickness(16) };
        page.Children.Add(address);
        page.Children.Add(official);
        page.Children.Add(query);
        page.Children.Add(result);
        DispatcherTimer timer = null;
        query.Click += delegate
        {
            if (timer != null) timer.Stop();
            timer = null;
            bool showOfficial = official.IsChecked == true;
            // Start rejects a bad address by throwing ArgumentException, whose message is shown,
            // and then no poll is set up.
            try { browser.Start(address.Text, showOfficial); }
            catch (ArgumentException e) { result.Text = e.Message; return; }
            result.Text = "";
            if (showOfficial) return;
            // The backup source is polled once a second until it answers, then shown. A poll that
            // returns after a newer query belongs to an older timer and is dropped.
            var poll = timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            poll.Tick += async delegate
            {
                poll.Stop();
                string answer = await browser.Poll("document.title");
                if (poll != timer) return;
                // The tick stopped the timer before awaiting, so a pending reply starts it again
                // for another one-second wait.
                if (answer == "{\"pending\":true}") { poll.Start(); return; }
                result.Text = answer;
                if (answer != "{\"failed\":true}") browser.Show();
            };
            poll.Start();
        };
        var grid = new Grid();
        grid.Children.Add(page);
        grid.Children.Add(browser.Panel);
        var window = new Window { Title = "快递查询", Width = 960, Height = 720, Content = grid };
        window.Closed += delegate { browser.Dispose(); };
        new Application().Run(window);
    }
}
