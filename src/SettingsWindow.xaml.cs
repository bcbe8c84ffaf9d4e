/*
 * The settings window's code: it loads the settings, secrets and activity, saves the controls,
 * runs Next, Repeat and Resume through Runner, connects the website and applies or likes History
 * entries. Every failure goes to the status line in the Error brush; there are no message boxes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace NorvaNo;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// These are the last saved settings. ReadControls falls back to their Model, Quality and
    /// ReuseOf, and LoadModels, Like and Connect read their Site.
    /// </summary>
    private Settings settings = new();
    private Secrets secrets = new();
    /// <summary>
    /// This holds the activity last read by Refresh. The buttons, PendingText, History, Repeat and
    /// Resume all read it.
    /// </summary>
    private RunState state = new();
    /// <summary>
    /// This is non-null only while RunJob runs. It disables Next and Repeat, enables Stop, and is
    /// what Stop cancels.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// This is the provider whose model list is loaded or loading. Setting it to null makes the
    /// next LoadModels fetch again.
    /// </summary>
    private string? modelsProvider;

    public SettingsWindow()
    {
        InitializeComponent();
        // A load failure is kept and passed to Refresh, since Refresh would otherwise replace the
        // status line with the activity's status.
        string? failure = null;
        try
        {
            // If a load throws, whatever did not load keeps its default, so the window still
            // opens.
            settings = State.Load<Settings>("settings.json");
            secrets = State.LoadSecrets();
        }
        catch (Exception exception) { failure = exception.Message; }
        ShowSettings();
        Sections.SelectedIndex = 0;
        Refresh(failure);
    }

    private void ShowStatus(string text, bool error)
    {
        StatusText.Text = text;
        // A resource reference is used instead of a fixed brush, so the colour follows the theme's
        // Error or Text resource.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Text");
    }

    /// <summary>Reloads and shows the activity; a failure replaces its status.</summary>
    private void Refresh(string? failure = null)
    {
        try
        {
            state = Runner.ReadActivityForSettings();
            ShowStatus(state.Status.Length > 0 ? state.Status : "Ready.", false);
            // With no saved request this shows nothing. A request with a job can be collected by
            // Resume, and a request with no job will be sent again by Next.
            PendingText.Text = state.PendingRequest is null ? "" : state.PendingJob is not null
                ? "A generation is pending; Resume collects it." : "An unconfirmed request is saved; Next sends it again.";
            HistoryList.ItemsSource = state.History;
        }
        catch (Exception exception) { failure ??= exception.Message; }
        // This is shown after the activity's status, so the failure is what stays on screen.
        if (failure is not null) ShowStatus(failure, true);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var busy = running is not null;
        NextButton.IsEnabled = RepeatButton.IsEnabled = !busy;
        // Resume needs both the job and the request it came from.
        ResumeButton.IsEnabled = !busy && state.PendingJob is not null && state.PendingRequest is not null;
        StopButton.IsEnabled = busy;
    }

    private void ShowSettings()
    {
        (settings.Source == "generate" ? GenerateRadio : GalleryRadio).IsChecked = true;
        WidthBox.Text = settings.Width.ToString();
        HeightBox.Text = settings.Height.ToString();
        DetectScreenBox.IsChecked = settings.DetectScreen;
        Choose(FitBox, settings.Fit);
        Choose(PriorityBox, settings.Priority);
        IncludeBox.Text = settings.Include;
        ExcludeBox.Text = settings.Exclude;
        ApplyBox.IsChecked = settings.ApplyAutomatically;
        StartupBox.IsChecked = settings.Startup;
        EdgeTrimBox.IsChecked = settings.AcceptEdgeTrim;
        Choose(ProviderBox, settings.Provider);
        PromptBox.Text = settings.Prompt;
        SurpriseBox.IsChecked = settings.RandomPrompt;
        DirectionsBox.Text = settings.SurpriseDirections;
        PromptTagsBox.Text = settings.PromptTags;
        ShareBox.IsChecked = settings.SharePrompt;
        ChargesBox.IsChecked = settings.AcceptCharges;
        LimitBox.Text = settings.DailyGenerationLimit.ToString();
        SiteBox.Text = settings.Site;
        TokenBox.Password = secrets.DesktopToken;
        KeyBox.Password = secrets.ApiKey;
    }

    /// <summary>Model and quality keep their saved values while no model list is loaded.</summary>
    private Settings ReadControls() => new()
    {
        Site = SiteBox.Text.Trim(),
        Source = GenerateRadio.IsChecked == true ? "generate" : "gallery",
        DetectScreen = DetectScreenBox.IsChecked == true,
        Width = Number(WidthBox, "the width"),
        Height = Number(HeightBox, "the height"),
        Fit = Chosen(FitBox),
        Priority = Chosen(PriorityBox),
        Include = IncludeBox.Text,
        Exclude = ExcludeBox.Text,
        ApplyAutomatically = ApplyBox.IsChecked == true,
        Startup = StartupBox.IsChecked == true,
        AcceptEdgeTrim = EdgeTrimBox.IsChecked == true,
        Provider = Chosen(ProviderBox),
        Model = ModelBox.ItemsSource is null ? settings.Model : (ModelBox.SelectedItem as Model)?.Id ?? "",
        Quality = QualityBox.ItemsSource is null ? settings.Quality : QualityBox.SelectedItem as string ?? "",
        Prompt = PromptBox.Text.Trim(),
        RandomPrompt = SurpriseBox.IsChecked == true,
        SurpriseDirections = DirectionsBox.Text.Trim(),
        PromptTags = PromptTagsBox.Text,
        SharePrompt = ShareBox.IsChecked == true,
        AcceptCharges = ChargesBox.IsChecked == true,
        DailyGenerationLimit = Number(LimitBox, "the daily generation limit"),
        ReuseOf = settings.ReuseOf
    };

    /// <summary>
    /// The text is trimmed before parsing, and a failure throws with the field's name. So Save
    /// stops before writing anything when a box holds no whole number.
    /// </summary>
    private static int Number(TextBox box, string name) =>
        int.TryParse(box.Text.Trim(), out var value) ? value : throw new InvalidOperationException("Enter a whole number for " + name + ".");

    /// <summary>
    /// This selects the item whose Tag equals the value; an unknown value falls back to the first
    /// item.
    /// </summary>
    private static void Choose(ComboBox box, string value) =>
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, value)) ?? box.Items[0];

    /// <summary>
    /// This gives "" when nothing is selected or the item's Tag is not a string.
    /// </summary>
    private static string Chosen(ComboBox box) => box.SelectedItem is ComboBoxItem { Tag: string value } ? value : "";

    private void Save()
    {
        // Reading or validating can throw, and only after both pass is the file written, the field
        // replaced and the Run entry changed.
        var next = ReadControls();
        Runner.Validate(next);
        State.Save("settings.json", next);
        settings = next;
        // The settings file is already saved when this runs, so a registry failure leaves the new
        // settings in place and goes to the caller's status line.
        WindowsIntegration.SetStartup(next.Startup);
    }

    private void Sections_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The array order must match the Sections items. Index 1 is the Generation panel, which is
        // why selecting it loads the models.
        var panels = new FrameworkElement[] { WallpaperPanel, GenerationPanel, AccountPanel, HistoryPanel };
        for (var i = 0; i < panels.Length; i++)
            panels[i].Visibility = i == Sections.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        if (Sections.SelectedIndex == 1) LoadModels();
    }

    /// <summary>
    /// With detection on, the width and height boxes are disabled.
    /// </summary>
    private void DetectScreen_Changed(object sender, RoutedEventArgs e) => SizePanel.IsEnabled = DetectScreenBox.IsChecked != true;

    private void Size_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The text appears only when both boxes hold positive whole numbers. 1921 × 768 shows the
        // 1936 × 768 trim text, while 1920 × 1088 gives "" and hides it.
        var trim = int.TryParse(WidthBox.Text, out var width) && int.TryParse(HeightBox.Text, out var height) && width > 0 && height > 0
            ? Runner.EdgeTrimDescription(width, height)
            : "";
        EdgeTrimText.Text = trim;
        EdgeTrimText.Visibility = trim.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Provider_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This runs only while the Generation section shows; otherwise, the next opening of that
        // section loads the list.
        if (Sections.SelectedIndex == 1) LoadModels();
    }

    /// <summary>A load that a newer one replaced is dropped; a failed load is retried on the next opening.</summary>
    private async void LoadModels()
    {
        var provider = Chosen(ProviderBox);
        // A repeat request for the provider already loaded or loading is skipped.
        if (provider == modelsProvider) return;
        // This is set before the await, so a later call for another provider takes over and this
        // call's result is dropped.
        modelsProvider = provider;
        // While no list is loaded, ReadControls keeps the saved model and quality.
        ModelBox.ItemsSource = null;
        try
        {
            // This uses the saved site and secrets, not the text in the Account boxes.
            using var api = new CosmosApi(settings.Site, secrets);
            var models = await api.Models(provider, CancellationToken.None);
            if (provider != modelsProvider) return;
            ModelBox.ItemsSource = models;
            // The saved model is selected again, or nothing if the list no longer has it.
            ModelBox.SelectedItem = models.FirstOrDefault(model => model.Id == settings.Model);
        }
        catch (Exception exception)
        {
            if (provider != modelsProvider) return;
            // Clearing this lets the next opening try again instead of skipping the provider as
            // already loaded.
            modelsProvider = null;
            ShowStatus(exception.Message, true);
        }
    }

    private void Model_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When no model is selected the qualities are cleared, so ReadControls keeps the saved
        // quality.
        var qualities = (ModelBox.SelectedItem as Model)?.Qualities;
        QualityBox.ItemsSource = qualities;
        if (qualities is not null)
            QualityBox.SelectedItem = qualities.Contains(settings.Quality) ? settings.Quality : qualities.FirstOrDefault();
    }

    private void Attempt(Func<string> action)
    {
        // The action's return value is the success text; any exception's message goes to the
        // status line in the Error brush.
        try { ShowStatus(action(), false); }
        catch (Exception exception) { ShowStatus(exception.Message, true); }
    }

    private HistoryEntry ChosenEntry() =>
        HistoryList.SelectedItem as HistoryEntry ?? throw new InvalidOperationException("Choose a wallpaper in History first.");

    /// <summary>
    /// CosmosApi refuses the current secrets if they hold another website's credentials. The address
    /// also goes into the saved settings, where the models and likes read it.
    /// </summary>
    private void Connect_Click(object sender, RoutedEventArgs e) => Attempt(() =>
    {
        var site = State.Origin(SiteBox.Text).GetLeftPart(UriPartial.Authority);
        var next = new Secrets { Site = site, DesktopToken = TokenBox.Password.Trim(), ApiKey = KeyBox.Password.Trim() };
        if (next.DesktopToken.Length == 0 && next.ApiKey.Length == 0)
            throw new InvalidOperationException("Paste a desktop token or enter an API key.");
        next.GuestCookie = secrets.GuestCookie;
        // The provider is recorded only together with an API key.
        if (next.ApiKey.Length > 0) next.ApiKeyProvider = Chosen(ProviderBox);
        // This is built with the old secrets and disposed at once, before anything is saved, so a
        // refusal leaves the secrets and settings files as they were.
        using (new CosmosApi(site, secrets)) { }
        State.SaveSecrets(next);
        secrets = next;
        settings.Site = SiteBox.Text = site;
        // This saves the in-memory settings, not the other controls, which keep any unsaved edits.
        State.Save("settings.json", settings);
        // The new site may offer other models, so the list is fetched again.
        modelsProvider = null;
        return "Connected to " + site + ".";
    });

    private void Disconnect_Click(object sender, RoutedEventArgs e) => Attempt(() =>
    {
        // Empty secrets also clear Site, so no website stays tied to the saved credentials.
        secrets = new Secrets();
        State.SaveSecrets(secrets);
        TokenBox.Clear();
        KeyBox.Clear();
        return "Disconnected.";
    });

    private void Save_Click(object sender, RoutedEventArgs e) => Attempt(() => { Save(); return "Settings saved."; });

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // Next saves first, so a bad value stops it before a run starts.
        try { Save(); }
        catch (Exception exception) { ShowStatus(exception.Message, true); return; }
        // forceApply is true here and for Resume, but false for Repeat.
        await RunJob((progress, ct) => Runner.Run(settings, secrets, forceApply: true, startup: false, progress: progress, ct: ct));
    }

    /// <summary>
    /// This runs from the saved settings as RepeatSettings adjusts them with the activity; the
    /// controls are neither read nor saved.
    /// </summary>
    private async void Repeat_Click(object sender, RoutedEventArgs e) =>
        await RunJob((progress, ct) => Runner.Run(Runner.RepeatSettings(settings, state), secrets,
            forceApply: false, startup: false, progress: progress, ct: ct));

    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        // The job is read before the run, since Refresh replaces state afterwards.
        var job = state.PendingJob;
        await RunJob((progress, ct) => Runner.Run(settings, secrets, forceApply: true, startup: false,
            progress: progress, ct: ct, resumeJobId: job));
    }

    /// <summary>
    /// This cancels the run's token. If the run ends with OperationCanceledException, RunJob shows
    /// no error.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => running?.Cancel();

    /// <summary>Progress arriving after the run has ended is dropped, so it cannot hide the outcome.</summary>
    private async Task RunJob(Func<IProgress<string>, CancellationToken, Task<string?>> job)
    {
        using var cancellation = new CancellationTokenSource();
        // This is set before UpdateButtons, so the buttons show the run as busy.
        running = cancellation;
        UpdateButtons();
        string? failure = null;
        try
        {
            // Progress<string> reports on the UI thread. A report arriving after running has
            // changed is dropped.
            await job(new Progress<string>(text => { if (running == cancellation) ShowStatus(text, false); }), cancellation.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { failure = exception.Message; }
        // This is cleared before Refresh, so the buttons return to idle and late progress is
        // ignored.
        running = null;
        Refresh(failure);
    }

    private void History_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The preview is cleared first, so a failed load never leaves the previous picture on
        // screen.
        Preview.Source = null;
        if (HistoryList.SelectedItem is not HistoryEntry entry) return;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes the whole file at EndInit, so the file is not held open afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // The image is decoded at a width of 960, with the height scaled to match, which keeps
            // large images small in memory.
            image.DecodePixelWidth = 960;
            // File must be an absolute path; a relative one throws here and shows as no preview.
            image.UriSource = new Uri(entry.File);
            image.EndInit();
            Preview.Source = image;
        }
        catch (Exception exception) { ShowStatus("No preview: " + exception.Message, true); }
    }

    private void Apply_Click(object sender, RoutedEventArgs e) => Attempt(() =>
    {
        var file = ChosenEntry().File;
        // Windows is changed first, and the stamp follows only if that succeeds.
        WindowsIntegration.Apply(file);
        MarkApplied(file);
        // Refresh replaces the list, so the same file is selected again by its path.
        Refresh();
        HistoryList.SelectedItem = state.History.FirstOrDefault(entry => SameFile(entry.File, file));
        return "Wallpaper applied.";
    });

    /// <summary>Under the run lock, so a run cannot overwrite the stamp.</summary>
    private static void MarkApplied(string file)
    {
        // The lock is held until the method returns, so the read, stamp and write happen as one
        // step with respect to any run.
        using var lockFile = Runner.Acquire();
        // The file is read afresh instead of using this.state, which may be older than the last
        // run.
        var saved = State.Load<RunState>(Runner.Activity);
        // An entry that is gone from the saved history is left unstamped.
        if (saved.History.FirstOrDefault(entry => SameFile(entry.File, file)) is not { } entry) return;
        WallpaperHistory.MarkApplied(saved, entry);
        State.Save(Runner.Activity, saved);
    }

    /// <summary>
    /// The comparison is case-insensitive, as Windows file names are.
    /// </summary>
    private static bool SameFile(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private async void Like_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var entry = ChosenEntry();
            using var api = new CosmosApi(settings.Site, secrets);
            // The like count comes from the website's response.
            var likes = await api.Like(entry.WallpaperId, CancellationToken.None);
            ShowStatus($"Liked. {likes} likes.", false);
        }
        catch (Exception exception) { ShowStatus(exception.Message, true); }
    }
}
