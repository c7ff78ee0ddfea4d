using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Launcher;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Each language shows its flag beside its name.
        foreach (var language in FlagFactory.Languages)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal };
            item.Children.Add(FlagFactory.CreateFlag(language));
            item.Children.Add(new TextBlock { Text = language.Name, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            LanguageBox.Items.Add(item);
        }

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (await StartUpdateAsync())
            return;
        await ShowNewsAsync();
        await PatchClientAsync();
    }

    /// <summary>
    /// Returns true when a newer launcher is staged and handed over, and this one shuts down so that
    /// it can be replaced.
    /// </summary>
    private static async Task<bool> StartUpdateAsync()
    {
        try
        {
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version!;
            var manifest = await LauncherUpdater.CheckAsync(LauncherConfiguration.UpdateManifestUri, currentVersion);
            if (manifest is null)
                return false;
            var targetPath = Environment.ProcessPath
                             ?? throw new InvalidOperationException("The launcher's executable is unknown.");
            var update = await LauncherUpdater.DownloadAsync(manifest, targetPath);
            LauncherUpdater.StartApply(update, targetPath);
            Application.Current.Shutdown();
            return true;
        }
        catch (Exception exception)
        {
            // A failed update check is logged, and the launcher goes on with news and patching.
            LauncherUpdateApplier.LogFailure(exception);
            return false;
        }
    }

    private async Task ShowNewsAsync()
    {
        try
        {
            foreach (var item in await new NewsFeedService(LauncherConfiguration.NewsFeedUri).GetLatestAsync())
            {
                NewsPanel.Children.Add(new TextBlock { Text = item.Title, FontWeight = FontWeights.Bold });
                NewsPanel.Children.Add(new TextBlock { Text = item.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            }
        }
        catch (Exception)
        {
            // A failed feed leaves the rest of the window usable.
            NewsPanel.Children.Add(new TextBlock { Text = "News are unavailable right now." });
        }
    }

    private async Task PatchClientAsync()
    {
        // Progress is created here, so its reports come back to the window's thread.
        var progress = new Progress<PatchProgress>(report =>
        {
            PatchBar.Value = report.TotalPercent;
            PatchStatus.Text = report.Status;
        });
        try
        {
            // Hashing the game files runs off the window's thread.
            var patcher = new ClientPatcher(LauncherConfiguration.ManifestUri, LauncherConfiguration.ClientRoot);
            await Task.Run(() => patcher.PatchAsync(progress));
        }
        catch (Exception exception)
        {
            PatchStatus.Text = exception.Message;
        }
    }
}
