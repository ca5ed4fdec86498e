/*
 * Runs a WPF window where the user files a bug report or an idea and browses their own earlier
 * submissions. The four tabs set IdeaMode, which drives the labels, the category chips, the
 * "where" column and the crash banner through ApplyMode. Send_Click checks the fields, encodes any
 * attached image to JPEG off the UI thread, submits through BugReportClient and shows the result
 * as a localized status key. The "mine" tabs fetch the full list from the server, cache it in
 * _mine, show only the current kind, mark those items seen and raise UnseenChanged. Closing the
 * window cancels the shared token that every pending request uses.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LostWithin.Shared;
using Microsoft.Win32;

namespace LostWithin.Launcher;

public partial class BugReportWindow : Window
{
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(255, 90, 80));
    private static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(124, 214, 138));

    private readonly LauncherConfig _cfg;
    private readonly string _gameVersion;
    /// <summary>
    /// Cancelled when the window closes; the same token goes to SubmitAsync and MineAsync so their
    /// awaits stop after close.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// Either idea tab puts the window in idea mode; Kind is the raw value sent to the server, so
    /// it is never translated.
    /// </summary>
    private bool IdeaMode => TabIdea.IsChecked == true || TabIdeaMine.IsChecked == true;
    private string Kind => IdeaMode ? "idea" : "bug";
    // مفتاح الترجمة يتبع التبويب/النوع
    private string ModeKey(string suffix) => (IdeaMode ? "idea." : "bug.") + suffix;

    private BitmapSource? _image;
    private bool _sending;
    /// <summary>
    /// Holds the key rather than the text so OnLanguageChanged can translate the current status
    /// again.
    /// </summary>
    private string? _sendStatusKey;
    /// <summary>
    /// Cached server list holding both kinds; null means the next visit to a "mine" tab must wait
    /// for a fresh fetch.
    /// </summary>
    private List<MyBugReport>? _mine;
    private CrashInfo? _crash;
    /// <summary>
    /// Stays null until the first ApplyMode, so building the form the first time never clears a
    /// status.
    /// </summary>
    private bool? _lastIdeaMode;
    /// <summary>
    /// Reports the unseen count across the whole list, not only the kind on screen.
    /// </summary>
    public event Action<int>? UnseenChanged;

    public BugReportWindow(LauncherConfig cfg, string gameVersion, bool showMine, CrashInfo? crash = null)
    {
        InitializeComponent();
        _cfg = cfg;
        _gameVersion = gameVersion;
        ApplyMode();
        Loc.I.Changed += OnLanguageChanged;
        // Unhooks the language handler so a closed window stops reacting to language changes, and
        // cancels any request still running.
        Closed += (_, _) =>
        {
            Loc.I.Changed -= OnLanguageChanged;
            _closing.Cancel();
        };
        Loaded += (_, _) => WhereBox.Focus();
        // Checking this tab raises Tab_Checked, which switches pages and starts loading the list.
        if (showMine) TabMine.IsChecked = true;
        if (crash is not null) ShowCrash(crash);
    }

    /// <summary>يملأ النموذج ببيانات التعطل: تقرير «تعطل» جاهز.</summary>
    public void ShowCrash(CrashInfo crash)
    {
        _crash = crash;
        // Switches to bug mode first so the bug categories are built before the "crash" chip is
        // looked up below.
        TabNew.IsChecked = true;
        ApplyMode();
        CrashBanner.Visibility = Visibility.Visible;
        AttachLogBox.Visibility = crash.LogText is not null ? Visibility.Visible : Visibility.Collapsed;
        // Selects the chip tagged "crash"; if the current categories have no such tag, no chip
        // ends up selected.
        foreach (var rb in CategoryPanel.Children.OfType<RadioButton>())
            rb.IsChecked = (string)rb.Tag == "crash";
        // A title the user already typed is kept.
        if (TitleBox.Text.Length == 0) TitleBox.Text = Loc.T("bug.crash.defaultTitle");
        SetSendStatus(null, null);
    }

    private void OnLanguageChanged()
    {
        ApplyMode();
        if (_sendStatusKey is not null) SendStatus.Text = Loc.T(_sendStatusKey);
        if (_image is not null) ImageInfo.Text = Loc.T("bug.image.ready", _image.PixelWidth, _image.PixelHeight);
        // Redraws the cached list so its count and labels use the new language.
        if (_mine is not null) ShowMine(_mine);
    }

    private async void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still running, before these elements
        // exist.
        if (PageNew is null || TabIdeaMine is null) return;   // يصل قبل اكتمال بناء الواجهة
        var onNew = TabNew.IsChecked == true || TabIdea.IsChecked == true;
        PageNew.Visibility = onNew ? Visibility.Visible : Visibility.Collapsed;
        PageMine.Visibility = onNew ? Visibility.Collapsed : Visibility.Visible;
        ApplyMode();
        if (!onNew)
        {
            // Shows the cached list right away, then replaces it once the server replies.
            if (_mine is not null) ShowMine(_mine); else MineList.ItemsSource = null;   // عرض فوري من الذاكرة
            await LoadMineAsync();
        }
    }

    /// <summary>يبني تخطيط النموذج حسب النوع: البلاغ يطلب المكان، الفكرة لا.</summary>
    private void ApplyMode()
    {
        var idea = IdeaMode;
        // Rebuilds the chips for the current mode and keeps the selected one only if its id is in
        // the new list.
        BuildCategories();
        CategoryLabel.Text = Loc.T(ModeKey("category"));
        TitleLabel.Text = Loc.T(ModeKey("titleField"));
        TextLabel.Text = Loc.T(ModeKey("text"));
        TextTip.Text = Loc.T(ModeKey("text.tip"));
        ImageLabel.Text = Loc.T(ModeKey("image"));
        PrivacyText.Text = Loc.T(ModeKey("privacy"));
        WherePanel.Visibility = idea ? Visibility.Collapsed : Visibility.Visible;
        // Setting the width to zero, not only hiding the panel, lets the other column take the
        // freed space.
        WhereColumn.Width = idea ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        WhereGap.Width = idea ? new GridLength(0) : new GridLength(16);
        CrashBanner.Visibility = !idea && _crash is not null ? Visibility.Visible : Visibility.Collapsed;
        // تغيير التبويب يمسح رسالة الحالة السابقة — لكن وهي جارية لا
        if (_lastIdeaMode != null && idea != _lastIdeaMode && !_sending) SetSendStatus(null, null);
        _lastIdeaMode = idea;
    }

    private async void Refresh_Click(object _, RoutedEventArgs e)
    {
        await LoadMineAsync();
    }

    private void BuildCategories()
    {
        // The selection is read before Clear, because clearing discards the old chips. If "crash"
        // was selected and the idea list has no "crash" id, nothing stays selected.
        var current = CategoryPanel.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as string;
        CategoryPanel.Children.Clear();
        var cats = IdeaMode ? BugLayout.IdeaCategories : BugLayout.Categories;
        foreach (var id in cats)
        {
            var rb = new RadioButton { Style = (Style)FindResource("Chip") };
            rb.Content = Loc.T("bug.cat." + id);
            rb.Tag = id;
            rb.IsChecked = id == current;
            CategoryPanel.Children.Add(rb);
        }
    }

    private string? SelectedCategory =>
        CategoryPanel.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as string;

    private void ChooseImage_Click(object _, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("bug.image.choose"),
            Filter = Loc.T("bug.image.filter") + "|*.png;*.jpg;*.jpeg;*.bmp",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dlg.ShowDialog(this) == true) LoadImageFile(dlg.FileName);
    }

    /// <summary>يلصق من الحافظة: صورة مُلتقطة (Shift+Win+S) أو ملف صورة منسوخ.</summary>
    private void PasteImage_Click(object _, RoutedEventArgs e)
    {
        try
        {
            // A bitmap on the clipboard wins over copied files, and only the first copied file is
            // tried.
            if (Clipboard.ContainsImage())
            {
                var img = Clipboard.GetImage();
                if (img is not null) { SetImage(img); return; }
            }
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                if (files is { Count: > 0 }) { LoadImageFile(files[0]!); return; }
            }
        }
        catch { /* فشل الوصول إلى الحافظة: تجاهل بهدوء */ }
        // Reached when neither format gives anything or reading the clipboard throws.
        SetSendStatus("bug.image.noClipboard", ErrorBrush);
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // Accepts only file drops; anything else shows the "no drop" cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
            LoadImageFile(files[0]);
    }

    private void LoadImageFile(string path)
    {
        try
        {
            SetImage(BugReportClient.LoadImage(path));
        }
        catch (InvalidDataException)
        {
            SetSendStatus("bug.err.imageLarge", ErrorBrush);
        }
        catch
        {
            SetSendStatus("bug.err.imageBad", ErrorBrush);
        }
    }

    private void SetImage(BitmapSource img)
    {
        // Freezing lets the Task.Run in Send_Click read the bitmap on a pool thread.
        if (!img.IsFrozen && img.CanFreeze) img.Freeze();   // آمن عبر الخيوط أثناء الإرسال
        _image = img;
        Preview.Source = img;
        PreviewFrame.Visibility = Visibility.Visible;
        RemoveImageButton.Visibility = Visibility.Visible;
        ImageInfo.Text = Loc.T("bug.image.ready", img.PixelWidth, img.PixelHeight);
        // تسوية بسيطة: انتزع رسالة خطأ قديمة متعلقة بالصورة
        if (_sendStatusKey?.StartsWith("bug.err.image") == true || _sendStatusKey == "bug.image.noClipboard")
            SetSendStatus(null, null);
    }

    private void RemoveImage_Click(object _, RoutedEventArgs e)
    {
        _image = null;
        Preview.Source = null;
        PreviewFrame.Visibility = Visibility.Collapsed;
        RemoveImageButton.Visibility = Visibility.Collapsed;
        ImageInfo.Text = Loc.T("bug.image.hint");
    }

    private void SetSendStatus(string? key, Brush? brush)
    {
        _sendStatusKey = key;
        SendStatus.Text = key is null ? "" : Loc.T(key);
        // A null brush falls back to the "Ash" resource brush.
        SendStatus.Foreground = brush ?? (Brush)FindResource("Ash");
    }

    private async void Send_Click(object _, RoutedEventArgs e)
    {
        // Stops double submits while a send is awaiting.
        if (_sending) return;
        var idea = IdeaMode;
        var kind = Kind;   // عقد JSON، لا يُترجم
        var category = SelectedCategory;
        // Ideas have no location, so an empty string is sent.
        var where = idea ? "" : WhereBox.Text.Trim();
        var title = TitleBox.Text.Trim();
        var desc = DescBox.Text.Trim();

        if (category is null) { SetSendStatus(ModeKey("err.category"), ErrorBrush); return; }
        if (!idea && where.Length == 0) { SetSendStatus("bug.err.where", ErrorBrush); WhereBox.Focus(); return; }
        // Lengths are measured after trimming. For example, "  ab " becomes "ab", its length is 2,
        // and it is rejected.
        if (title.Length < 3) { SetSendStatus(ModeKey("err.title"), ErrorBrush); TitleBox.Focus(); return; }
        if (desc.Length < 10) { SetSendStatus(ModeKey("err.text"), ErrorBrush); DescBox.Focus(); return; }

        // A crash goes along only with bug reports. When the log box is unchecked, a copy without
        // the log is sent and _crash itself is left unchanged.
        var crash = !idea && _crash is not null
            ? (AttachLogBox.IsChecked == true ? _crash : _crash with { LogText = null, LogName = null })
            : null;

        _sending = true;
        SendButton.IsEnabled = false;
        SetSendStatus("bug.sending", null);
        try
        {
            byte[]? imageBytes = null;
            if (_image is not null)
            {
                // A failed JPEG encode is shown as too large; the return still runs the finally
                // block, so sending is re-enabled.
                try { imageBytes = await Task.Run(() => BugReportClient.ToJpeg(_image)); }
                catch { SetSendStatus("bug.err.imageLarge", ErrorBrush); return; }
            }
            var result = await BugReportClient.SubmitAsync(_cfg, kind, category, where, title, desc,
                _gameVersion, imageBytes, crash, _closing.Token);
            switch (result.Result)
            {
                case BugSubmitResult.Ok:
                    WhereBox.Clear();
                    TitleBox.Clear();
                    DescBox.Clear();
                    // Reuses the remove handler to reset the preview and the hint text.
                    RemoveImage_Click(this, new RoutedEventArgs());
                    ClearCategorySelection();
                    if (!idea)
                    {
                        _crash = null;   // أُرسل التقرير: لا ترسله ثانيةً
                        CrashBanner.Visibility = Visibility.Collapsed;
                    }
                    SetSendStatus(idea ? "idea.sent" : "bug.sent", OkBrush);
                    // Clears the cache so the new submission appears on the next visit.
                    _mine = null;   // اطلب القائمة من السيرفر في المرة القادمة
                    break;
                case BugSubmitResult.NoAccess:
                    SetSendStatus(idea ? "idea.err.noAccess" : "bug.err.noAccess", ErrorBrush);
                    break;
                case BugSubmitResult.RateLimit:
                    SetSendStatus("bug.err.rateLimit", ErrorBrush);
                    break;
                case BugSubmitResult.TooLarge:
                    SetSendStatus("bug.err.imageLarge", ErrorBrush);
                    break;
                case BugSubmitResult.BadImage:
                    SetSendStatus("bug.err.imageBad", ErrorBrush);
                    break;
                case BugSubmitResult.Full:
                    SetSendStatus("bug.err.full", ErrorBrush);
                    break;
                case BugSubmitResult.Invalid:
                    SetSendStatus("bug.err.invalid", ErrorBrush);
                    break;
                // Any other result is shown as a failure to reach the server.
                default:
                    SetSendStatus("bug.err.unreachable", ErrorBrush);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _sending = false;
            // Once the window is closed it is no longer loaded, and its button is left alone.
            if (IsLoaded) SendButton.IsEnabled = true;
        }
    }

    private void ClearCategorySelection()
    {
        foreach (var rb in CategoryPanel.Children.OfType<RadioButton>())
            rb.IsChecked = false;
    }

    private async Task LoadMineAsync()
    {
        // The loading text appears only when nothing is cached, so a cached list stays on screen
        // during the refresh.
        if (_mine is null) MineInfo.Text = Loc.T(ModeKey("mine.loading"));
        var list = await BugReportClient.MineAsync(_cfg, _closing.Token);
        // If the user left both "mine" tabs while waiting, the list is neither shown nor cached.
        if (TabMine.IsChecked != true && TabIdeaMine.IsChecked != true) return;   // غادر التبويب أثناء الانتظار
        if (list is null)
        {
            MineInfo.Text = Loc.T("bug.err.unreachable");
            return;
        }
        _mine = list;
        ShowMine(list);
    }

    private void ShowMine(List<MyBugReport> list)
    {
        var idea = IdeaMode;
        // Each tab shows only its own kind, while _mine keeps both.
        var shown = list.Where(r => BugLayout.IsIdea(r.Kind) == idea).ToList();   // كل نوع في تبويبه
        MineInfo.Text = shown.Count == 0 ? Loc.T(ModeKey("mine.none")) : Loc.T(ModeKey("mine.count"), shown.Count);
        MineList.ItemsSource = shown.Select(r => new MyReportVm(r)).ToList();
        // Items are marked seen only when the page is on screen, because ShowMine also runs on
        // language changes while another tab is open.
        if (PageMine.Visibility == Visibility.Visible)
        {
            BugReportClient.MarkSeen(shown);
            UnseenChanged?.Invoke(BugReportClient.CountUnseen(list));
        }
    }

    private void Close_Click(object _, RoutedEventArgs e) => Close();
}
