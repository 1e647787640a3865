/*
 * Runs the main window of a photo viewer. Opening a folder, archive or file fills `library`.
 * `ApplyFilter` filters and sorts that into `visible`, which feeds the filmstrip, the paged
 * gallery, navigation and export. `SelectItem` resets per-image state and calls
 * `RenderCurrentAsync`, which decodes off the UI thread; edits, zoom changes and animation
 * playback all go back through that method. Long tasks such as saving, batch conversion, video and
 * face search run through `RunOperation`, whose non-null `operationCancellation` blocks opening
 * and any further operation until it ends. Opening, viewing and thumbnails each use their own
 * cancellation source, so newer work of one kind abandons older work of that kind.
 */
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Luma.Models;
using Luma.Services;
using ImageMetadata = Luma.Models.ImageMetadata;

namespace Luma;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Loaded once in the constructor and kept for the window's life. It holds favourites, recent
    /// paths, theme, slideshow interval, FFmpeg path and file-association state, and is written
    /// back through `SaveSettings` after each change.
    /// </summary>
    private readonly UserSettings settings;
    /// <summary>
    /// The selected image, or null. It is compared by `Id`, because favourites mode builds fresh
    /// `ImageItem` instances for the same image.
    /// </summary>
    private ImageItem? current;
    /// <summary>
    /// Non-null only while `RunOperation` runs, so it doubles as the busy flag. `OpenAsync`,
    /// `CanEdit`, the export and face handlers and `Window_Closing` all check it.
    /// </summary>
    private CancellationTokenSource? operationCancellation;
    private int animationIndex;
    /// <summary>
    /// Zero-based page of 120 gallery items. `UpdateGallery` clamps it, so callers may step it out
    /// of range.
    /// </summary>
    private int galleryPage;
    /// <summary>
    /// Set after `InitializeComponent`. Handlers that can fire while the XAML sets initial control
    /// values (`ApplyFilter`, `Edit_Changed`) return early until then.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// True while `ResetEdits` writes slider defaults, so `Edit_Changed` ignores those writes.
    /// </summary>
    private bool resetting;
    /// <summary>
    /// True while code itself changes `ItemsSource` or `SelectedItem`. The selection-changed
    /// handlers check it so they do not call `SelectItem` again.
    /// </summary>
    private bool syncingSelection;
    private bool galleryMode;
    /// <summary>
    /// When true, `ApplyFilter` draws from saved favourites instead of `library`.
    /// </summary>
    private bool favoritesMode;
    private bool fullScreen;
    /// <summary>
    /// Set once closing cleanup has run. It stops a queued association dialog and makes later
    /// `Closing` events return at once.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// False means `RenderCurrentAsync` passes an edge limit of 5000 to `Decode`; after "actual
    /// size" it passes 0 instead. `SelectItem` resets it to false for each new image.
    /// </summary>
    private bool actualLoaded;
    private string? currentPath;
    /// <summary>
    /// `Id`s matched by the last face search, or null when no face filter applies.
    /// </summary>
    private HashSet<string>? faceResults;
    private WindowState beforeFullscreen;
    /// <summary>
    /// Pointer position and scroll offsets at the start of a drag. A null `panStart` means no pan
    /// is in progress.
    /// </summary>
    private Point? panStart;
    private double panHorizontal;
    private double panVertical;
    /// <summary>
    /// Incremented by each render. A decode that finishes after a newer render has started sees a
    /// different value and is discarded.
    /// </summary>
    private int viewVersion;
    private ImageMetadata? metadata;

    public bool HasImage => current != null;
    public bool CanEdit => HasImage && operationCancellation == null;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Both properties derive from `current` and `operationCancellation`, so both are raised after
    /// either field changes.
    /// </summary>
    private void NotifyState() { PropertyChanged?.Invoke(this, new(nameof(HasImage))); PropertyChanged?.Invoke(this, new(nameof(CanEdit))); }

    private readonly FaceService faces = new();
    /// <summary>
    /// Allows one main-image decode at a time. The slideshow timer also reads its count to skip a
    /// tick while a decode holds it.
    /// </summary>
    private readonly SemaphoreSlim decodeGate = new(1, 1);
    /// <summary>
    /// Allows at most two thumbnail decodes at once.
    /// </summary>
    private readonly SemaphoreSlim thumbnailGate = new(2, 2);
    /// <summary>
    /// `Id`s whose thumbnail decode is in flight. It stops a second decode when the same item's
    /// image element loads again.
    /// </summary>
    private readonly HashSet<string> thumbnailPending = new();
    /// <summary>
    /// Items that currently hold a thumbnail, in the order they were filled. Past 256 entries, the
    /// oldest lose their bitmap.
    /// </summary>
    private readonly Queue<ImageItem> thumbnailCache = new();
    /// <summary>
    /// Debounce timer. Each edit restarts it, so the render runs only after 160 ms with no further
    /// change.
    /// </summary>
    private readonly DispatcherTimer editTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
    private readonly DispatcherTimer slideTimer = new();
    private readonly DispatcherTimer animationTimer = new();
    private List<ImageItem> library = new();
    /// <summary>
    /// The filtered, sorted view of `library` (or of favourites). Everything the user browses or
    /// exports comes from here.
    /// </summary>
    private List<ImageItem> visible = new();
    /// <summary>
    /// Each of these three sources is cancelled, disposed and replaced when new work of its kind
    /// begins. Each task captures its token at the start.
    /// </summary>
    private CancellationTokenSource openCancellation = new();
    private CancellationTokenSource viewCancellation = new();
    private CancellationTokenSource thumbnailCancellation = new();
    /// <summary>
    /// Immutable record that is replaced through `with`. Renders and saves take a snapshot of it,
    /// so later slider changes cannot alter work already started.
    /// </summary>
    private EditSettings edits = new EditSettings();
    private List<AnimationFrame> animation = new();
    private double zoom = 1;
    /// <summary>
    /// While true, `UpdateZoom` recomputes `zoom` to fit the viewer on every call.
    /// </summary>
    private bool fit = true;

    public MainWindow(string startupPath)
    {
        settings = SettingsStore.Load();
        InitializeComponent();
        DataContext = this;
        // Set only after the controls exist, so `ApplyFilter` and `Edit_Changed` can safely touch
        // them from here on.
        initialized = true;
        ApplyTheme();
        RefreshRecent();
        UpdateFavorite();
        editTimer.Tick += async (_,_) =>
        {
            // Stopping first makes the debounce timer fire once per burst of edits.
            editTimer.Stop();
            await RenderCurrentAsync();
        };
        slideTimer.Interval = TimeSpan.FromSeconds(settings.SlideshowSeconds);
        slideTimer.Tick += (_,_) =>
        {
            // Advances only when the decode gate is free (count not 0). A tick that arrives while
            // an image is still decoding is skipped instead of queueing another navigation.
            if (!decodeGate.CurrentCount.Equals(0)) Navigate(1);
        };
        animationTimer.Tick += (_,_) => AdvanceAnimation();
        // Hides the drop hint when a drag leaves without dropping.
        DragLeave += (_, _) => DropOverlay.Visibility = Visibility.Collapsed;
        Loaded += async (_,_)=>
        {
            if (!string.IsNullOrWhiteSpace(startupPath)) await OpenAsync(startupPath);
            // Posted at Background priority, so the first-run association prompt appears after the
            // startup open and other pending UI work.
            if (!settings.AssociationPromptShown) Dispatcher.BeginInvoke(new Action(() => ShowFileAssociationDialog(true)), DispatcherPriority.Background);
        };
    }

    async Task OpenAsync(string path)
    {
        // Opening replaces `library` and `visible`, which an export or face search may still be
        // using, so it is refused while an operation runs.
        if (operationCancellation != null) { Status("진행 중인 작업을 완료하거나 취소한 뒤 열어 주세요."); return; }
        // Normalising the path makes the recent-list duplicate check and the match against item
        // file paths below compare like with like.
        path = Path.GetFullPath(path);
        // Cancels any earlier open still reading in the background, so only the newest open's
        // result is applied.
        openCancellation.Cancel();
        openCancellation.Dispose();
        openCancellation = new();
        var ct = openCancellation.Token;
        // The open is not cancellable from the busy badge, so no cancel button is shown.
        SetBusy("사진 목록을 읽는 중…", false);
        StopSlideshow();
        try
        {
            var result = await Task.Run(() => LibraryService.Open(path, ct), ct);
            // A newer open cancelled this one while it was reading; its result is dropped without
            // touching the UI.
            if (ct.IsCancellationRequested) return;
            // Thumbnails belong to the old library, so pending decodes are cancelled and cached
            // bitmaps released before the swap.
            ResetThumbnails();
            library = result;
            currentPath = path;
            favoritesMode = false;
            faceResults = null;
            SearchBox.Text = "";
            // Marks favourites by matching saved entries on `Id`.
            foreach (var item in library) item.Favorite = settings.Favorites.Any(f => f.Id == item.Id);
            ClearFilterButton.Visibility = Visibility.Collapsed;
            // `select:false` because the selection is made explicitly below, preferring the opened
            // file.
            ApplyFilter(select:false);
            // The title is the folder name for a folder, the file name for an archive, and the
            // containing folder's name for a single image.
            CollectionTitle.Text = Directory.Exists(path) ? new DirectoryInfo(path).Name :
                LibraryService.IsArchive(path) ? Path.GetFileName(path) : new DirectoryInfo(Path.GetDirectoryName(path)!).Name;
            CollectionSubtitle.Text = $"{library.Count:N0}장의 사진  ·  {(LibraryService.IsArchive(path)?"압축 파일 바로 보기":"로컬 라이브러리")}";
            CollectionSubtitle.ToolTip = path;
            // When a single image was opened, its folder is listed and that image (a plain file,
            // `EntryKey` null) is selected. Otherwise the first visible item is.
            SelectItem(visible.FirstOrDefault(i => i.FilePath == path && i.EntryKey == null) ?? visible.FirstOrDefault());
            // Case-insensitive duplicates are removed, the path goes first and the list is cut to
            // 8. Reopening the fifth entry moves it to the top without growing the list.
            settings.Recent.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
            settings.Recent.Insert(0, path);
            settings.Recent = settings.Recent.Take(8).ToList();
            SaveSettings();
            RefreshRecent();
            // A count of exactly 20,000 is reported as only the first 20,000 having been loaded.
            if (result.Count == 0) Status("이 폴더에는 지원되는 이미지가 없습니다. 하위 폴더는 직접 열어 주세요.");
            else if (result.Count == 20000) Status("처음 20,000장의 사진을 불러왔습니다.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ShowError("파일을 열 수 없습니다", ex); }
        finally { if (!ct.IsCancellationRequested && operationCancellation == null) ClearBusy(); }
    }



    /// <summary>
    /// Cancels in-flight thumbnail decodes and frees every cached bitmap. `Thumbnail_Loaded`
    /// captures the token, so decodes already awaiting see the cancellation.
    /// </summary>
    void ResetThumbnails()
    {
        thumbnailCancellation.Cancel();
        thumbnailCancellation.Dispose();
        thumbnailCancellation = new();
        foreach (var cached in thumbnailCache)
            cached.Thumbnail = null;
        thumbnailCache.Clear();
        thumbnailPending.Clear();
    }

    /// <summary>
    /// Runs when an image element in a list loads and starts a throttled, cancellable decode for
    /// its item.
    /// </summary>
    async void Thumbnail_Loaded(object? sender, RoutedEventArgs e)
    {
        // Returns when the element is not bound to an `ImageItem`, already has a thumbnail, or its
        // `Id` is already pending (`Add` returns false).
        if (sender is not Image { DataContext: ImageItem item } || item.Thumbnail != null || !thumbnailPending.Add(item.Id)) return;
        var ct = thumbnailCancellation.Token;
        try
        {
            await thumbnailGate.WaitAsync(ct);
            try
            {
                // No edits are applied to thumbnails, and 320 is passed as the size limit.
                var bitmap = await Task.Run(() => ImageService.Decode(item, null, 320u, ct).Bitmap, ct);
                if (ct.IsCancellationRequested) return;
                item.Thumbnail = bitmap;
                thumbnailCache.Enqueue(item);
                // Evicts from the front. The 257th thumbnail frees the oldest one, which decodes
                // again the next time its element loads.
                while (thumbnailCache.Count > 256)
                    thumbnailCache.Dequeue().Thumbnail = null;
            }
            finally { thumbnailGate.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!ct.IsCancellationRequested) item.Error = ex.Message; }
        finally { if (!ct.IsCancellationRequested) thumbnailPending.Remove(item.Id); }
    }

    /// <summary>
    /// Runs the pipeline source, name search, face filter, sort, then updates both lists and the
    /// selection.
    /// </summary>
    void ApplyFilter(bool select = true)
    {
        if (!initialized) return;
        // Favourites whose file no longer exists are skipped, and the rest are rebuilt as new
        // items.
        IEnumerable<ImageItem> items = favoritesMode ? settings.Favorites.Where(f => File.Exists(f.FilePath)).Select(f => f.ToItem()) : library;
        var query = SearchBox.Text.Trim();
        // Case-insensitive substring match on the name, using the current culture.
        if (query.Length > 0) items = items.Where(i => i.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        if (faceResults != null) items = items.Where(i => faceResults.Contains(i.Id));
        visible = items.ToList();
        // Index 1 sorts newest first and 2 sorts largest first. Anything else uses
        // `NaturalCompare` on the entry key, or the name when there is none.
        switch (SortBox.SelectedIndex)
        {
            case 1: visible = visible.OrderByDescending(i => i.Modified).ToList(); break;
            case 2: visible = visible.OrderByDescending(i => i.Size).ToList(); break;
            default: visible.Sort((a,b)=>LibraryService.NaturalCompare(a.EntryKey ?? a.Name,b.EntryKey ?? b.Name)); break;
        }
        // Replacing the items source can raise a selection change, which must not reach
        // `SelectItem`.
        syncingSelection = true;
        Filmstrip.ItemsSource = visible;
        syncingSelection = false;
        galleryPage = 0;
        UpdateGallery();
        FilmstripHint.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty-library state shows only outside favourites mode. An empty favourites list
        // just shows the filmstrip hint.
        EmptyState.Visibility = library.Count == 0 && !favoritesMode ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the current image if it is still visible (matched by `Id`); otherwise selects the
        // first item. An empty list selects null and clears the viewer.
        if (select) SelectItem(visible.FirstOrDefault(i => i.Id == current?.Id) ?? visible.FirstOrDefault());
        if (visible.Count == 0 && library.Count > 0) Status("검색 결과가 없습니다. 검색어 또는 필터를 변경해 주세요.");
        // Resource references rather than brushes, so a later theme change recolours the
        // navigation highlight.
        LibraryNav.SetResourceReference(BackgroundProperty, favoritesMode ? "Panel" : "Surface");
        FavoritesNav.SetResourceReference(BackgroundProperty, favoritesMode ? "Surface" : "Panel");
    }

    void UpdateGallery()
    {
        // Ceiling division with a minimum of one page. 241 items give (241 + 119) / 120 = 3 pages;
        // 0 items give 1 page.
        var pages = Math.Max(1, (visible.Count + 119) / 120);
        galleryPage = Math.Clamp(galleryPage, 0, pages - 1);
        syncingSelection = true;
        // Shows only the current page's slice of up to 120 items.
        Gallery.ItemsSource = visible.Skip(galleryPage * 120).Take(120).ToList();
        Gallery.SelectedItem = current;
        syncingSelection = false;
        PageLabel.Text = $"{galleryPage + 1} / {pages}  ·  {visible.Count:N0}장";
    }

    async void SelectItem(ImageItem? item)
    {
        // Re-selecting the current image only re-syncs the lists, so its edits and its decoded
        // image are kept. It is matched by Id, since favourites are rebuilt as fresh items.
        if (current != null && item?.Id == current.Id)
        {
            // Keeps the new instance so later actions apply to the object now in the lists.
            current = item;
            SyncSelection();
            return;
        }
        current = item;
        ResetEdits();
        // A new image starts fitted and decoded with the 5000 limit.
        fit = true;
        actualLoaded = false;
        metadata = null;
        animationTimer.Stop();
        animation.Clear();
        // Clears the previous picture at once, so it never shows under the new name while
        // decoding.
        MainImage.Source = null;
        ImageError.Visibility = Visibility.Collapsed;
        NotifyState();
        UpdateFavorite();
        SyncSelection();
        if (item == null)
        {
            // Cancels any render still running for the previous image so it cannot land after the
            // selection is cleared.
            viewCancellation.Cancel();
            PositionLabel.Text = "0 / 0";
            InfoName.Text = "선택한 사진이 없어요"; InfoSummary.Text = "사진을 열어 정보를 확인하세요."; ExifText.Text = "EXIF 정보가 표시됩니다."; TitleFile.Text = "사진을 보는 가장 편안한 방법";
            return;
        }
        TitleFile.Text = item.Name;
        InfoName.Text = item.Name;
        InfoSummary.Text = item.Extension + " · " + item.SizeLabel;
        await RenderCurrentAsync();
    }

    /// <summary>
    /// Pushes `current` into both lists and the position label without re-entering `SelectItem`.
    /// </summary>
    void SyncSelection()
    {
        syncingSelection = true;
        if (current != null)
        {
            // Checks membership before assigning, because setting `SelectedItem` on a multi-select
            // list drops other selected items. A Ctrl/Shift multi-selection that includes the
            // current image survives.
            if (!Filmstrip.SelectedItems.Contains(current)) Filmstrip.SelectedItem = current;
            Filmstrip.ScrollIntoView(current);
            if (!Gallery.SelectedItems.Contains(current)) Gallery.SelectedItem = current;
        }
        // One-based position. If the current image is not in `visible`, `FindIndex` returns -1 and
        // the label shows 0.
        PositionLabel.Text = current == null ? $"0 / {visible.Count}" : $"{visible.FindIndex(i => i.Id == current.Id) + 1} / {visible.Count}";
        syncingSelection = false;
    }
    /// <summary>
    /// Decodes the current image with the current edits and shows it; the newest call always wins
    /// over earlier ones.
    /// </summary>
    async Task RenderCurrentAsync()
    {
        viewCancellation.Cancel();
        viewCancellation.Dispose();
        viewCancellation = new();
        var ct = viewCancellation.Token;
        var version = ++viewVersion;
        // Item and edits are captured before any await, so later selection or slider changes
        // cannot mix into this render.
        var item = current;
        var snapshot = edits;
        if (item == null) return;
        animationTimer.Stop();
        animation.Clear();
        try
        {
            // Waiting with the token lets a superseded render drop out while still queued behind
            // another decode.
            await decodeGate.WaitAsync(ct);
            try
            {
                uint edge = actualLoaded ? 0u : 5000u;
                var decoded = await Task.Run(() => ImageService.Decode(item, snapshot, edge, ct), ct);
                // Discards the result if a newer render was requested during the decode.
                if (ct.IsCancellationRequested || version != viewVersion) return;
                metadata = decoded.Metadata;
                MainImage.Source = decoded.Bitmap;
                UpdateZoom();
                InfoSummary.Text = $"{metadata.Width:N0} × {metadata.Height:N0} px\n{item.Extension}  ·  {item.SizeLabel}  ·  {metadata.Depth} bit {metadata.ColorSpace}";
                ExifText.Text = $"{metadata.Camera}\n{metadata.TakenAt}\n{metadata.Exposure}\n\n수정: {item.Modified:yyyy.MM.dd HH:mm}";
                ImageError.Visibility = Visibility.Collapsed;
                Status($"{item.Name}  ·  {metadata.Width:N0} × {metadata.Height:N0}  ·  {item.SizeLabel}" + (item.EntryKey == null ? "" : "  ·  압축 파일 내부"));
                // Frames play only for unedited images; record equality with a fresh
                // `EditSettings` means no edit is set. Any edit shows a single still image.
                if ((item.Extension is "GIF" or "WEBP" or "APNG") && snapshot == new EditSettings())
                {
                    try
                    {
                        var frames = await Task.Run(() => ImageService.Animation(item, ct), ct);
                        if (ct.IsCancellationRequested) return;
                        animation = frames;
                        animationIndex = 0;
                        // A single-frame file stays static. Otherwise the timer starts with frame
                        // 0's delay.
                        if (frames.Count > 1)
                        {
                            animationTimer.Interval = TimeSpan.FromMilliseconds(frames[0].DelayMs);
                            animationTimer.Start();
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception) { Status(item.Name + " · 애니메이션을 재생할 수 없어 첫 프레임을 표시합니다."); }
                }
            }
            finally { decodeGate.Release(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Failures of a cancelled render are ignored so they cannot overwrite a newer image.
            if (!ct.IsCancellationRequested)
            {
                MainImage.Source = null;
                ImageErrorText.Text = "이 이미지를 표시할 수 없어요.\n\n" + ex.Message;
                ImageError.Visibility = Visibility.Visible;
                Status("다른 사진은 계속 탐색할 수 있습니다.");
            }
        }
    }

    /// <summary>
    /// Each tick shows the next frame and sets the interval to that frame's own delay. With 3
    /// frames, index 2 wraps to 0.
    /// </summary>
    void AdvanceAnimation()
    {
        if (animation.Count < 2) return;
        animationIndex = (animationIndex + 1) % animation.Count;
        MainImage.Source = animation[animationIndex].Bitmap;
        animationTimer.Interval = TimeSpan.FromMilliseconds(animation[animationIndex].DelayMs);
    }

    void UpdateZoom()
    {
        // Does nothing until a bitmap is shown.
        if (MainImage.Source is not BitmapSource image) return;
        double availableWidth = Math.Max(1, ViewerScroll.ActualWidth - 32), availableHeight = Math.Max(1, ViewerScroll.ActualHeight - 32);
        // Fit never enlarges. A 4000×3000 image in a 1032×800 viewer has 1000×768 available; the
        // ratios are 0.25 and 0.256, so zoom is 0.25, the image is 1000×750 and the label shows
        // 25%.
        if (fit) zoom = Math.Min(1, Math.Min(availableWidth / image.PixelWidth, availableHeight / image.PixelHeight));
        MainImage.Width = image.PixelWidth * zoom;
        MainImage.Height = image.PixelHeight * zoom;
        ImageCanvas.MinWidth = Math.Max(0, ViewerScroll.ActualWidth - 20);
        ImageCanvas.MinHeight = Math.Max(0, ViewerScroll.ActualHeight - 20);
        ZoomLabel.Content = fit ? $"맞춤 {zoom * 100:0}%" : $"{zoom * 100:0}%";
    }
    void ChangeZoom(double factor)
    {
        if (!HasImage) return;
        fit = false;
        // Leaves fit mode and clamps between 2% and 1000%. At 9.0 a 1.25 step gives 11.25, which
        // is clamped to 10.
        zoom = Math.Clamp(zoom * factor, .02, 10);
        UpdateZoom();
    }
    void Viewer_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateZoom();
    /// <summary>
    /// Wheel steps are exact inverses, so in-then-out returns to the same zoom unless clamped.
    /// Marking the event handled stops the scroll viewer from also scrolling.
    /// </summary>
    void Viewer_Wheel(object sender, MouseWheelEventArgs e) { ChangeZoom(e.Delta > 0 ? 1.15 : 1 / 1.15); e.Handled = true; }
    void Viewer_PanStart(object sender, MouseButtonEventArgs e)
    {
        if (!HasImage) return;
        panStart = e.GetPosition(ViewerScroll);
        panHorizontal = ViewerScroll.HorizontalOffset;
        panVertical = ViewerScroll.VerticalOffset;
        // Capturing the mouse keeps move and release events arriving while the pointer is outside
        // the viewer.
        ViewerScroll.CaptureMouse();
        ViewerScroll.Cursor = Cursors.Hand;
    }
    void Viewer_PanMove(object sender, MouseEventArgs e)
    {
        if (panStart is not { } start) return;
        var position = e.GetPosition(ViewerScroll);
        // Content follows the pointer: dragging 50 px to the right from horizontal offset 200
        // scrolls to 150.
        ViewerScroll.ScrollToHorizontalOffset(panHorizontal + start.X - position.X);
        ViewerScroll.ScrollToVerticalOffset(panVertical + start.Y - position.Y);
    }
    void Viewer_PanEnd(object sender, MouseButtonEventArgs e)
    {
        panStart = null;
        ViewerScroll.ReleaseMouseCapture();
        ViewerScroll.Cursor = Cursors.Arrow;
    }
    void Fit_Click(object sender, RoutedEventArgs e) { fit = true; UpdateZoom(); }
    /// <summary>
    /// The first "actual size" re-decodes without the 5000 limit; after that only the scale
    /// changes.
    /// </summary>
    async void ActualSize_Click(object sender, RoutedEventArgs e) { fit = false; zoom = 1; if (!actualLoaded) { actualLoaded = true; await RenderCurrentAsync(); } else UpdateZoom(); }
    void ZoomIn_Click(object sender, RoutedEventArgs e) => ChangeZoom(1.25);
    void ZoomOut_Click(object sender, RoutedEventArgs e) => ChangeZoom(.8);

    /// <summary>
    /// Wraps at both ends. With 5 items, index 4 plus 1 gives 0. If the current image is not in
    /// `visible` (index -1), Next picks index 0 and Previous picks index 3.
    /// </summary>
    void Navigate(int delta)
    {
        if (visible.Count == 0) return;
        var index = visible.FindIndex(i => i.Id == current?.Id);
        SelectItem(visible[(index + delta + visible.Count) % visible.Count]);
    }
    void Previous_Click(object sender, RoutedEventArgs e) => Navigate(-1);
    void Next_Click(object sender, RoutedEventArgs e) => Navigate(1);
    /// <summary>
    /// Code-driven changes are ignored. Only the first added item is followed, so multi-selecting
    /// keeps showing one image.
    /// </summary>
    void Filmstrip_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!syncingSelection && e.AddedItems.Count > 0 && e.AddedItems[0] is ImageItem item) SelectItem(item); }
    void Gallery_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!syncingSelection && e.AddedItems.Count > 0 && e.AddedItems[0] is ImageItem item) SelectItem(item); }
    void Gallery_DoubleClick(object sender, MouseButtonEventArgs e) { if (Gallery.SelectedItem is ImageItem) ToggleGallery(false); }
    void Gallery_Click(object sender, RoutedEventArgs e) => ToggleGallery(!galleryMode);
    void ToggleGallery(bool value)
    {
        galleryMode = value;
        GalleryView.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        ViewerScroll.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        // Opens the page holding the current image: index 250 gives page 2. An image that is not
        // found (-1) gives page 0.
        if (value) { galleryPage = Math.Max(0, visible.FindIndex(i => i.Id == current?.Id)) / 120; UpdateGallery(); }
    }
    /// <summary>
    /// May step out of range; `UpdateGallery` clamps it.
    /// </summary>
    void PagePrevious_Click(object sender, RoutedEventArgs e) { galleryPage--; UpdateGallery(); }
    void PageNext_Click(object sender, RoutedEventArgs e) { galleryPage++; UpdateGallery(); }

    async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "사진 또는 압축 파일 열기",
            Filter = "이미지 및 압축 파일|" + string.Join(';', LibraryService.Extensions.Select(x => "*." + x).Concat(LibraryService.ArchiveExtensions.Select(x => "*" + x))) + "|모든 파일|*.*"
        };
        if (dialog.ShowDialog(this) == true) await OpenAsync(dialog.FileName);
    }
    async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "사진 폴더 선택" };
        if (dialog.ShowDialog(this) == true) await OpenAsync(dialog.FolderName);
    }
    async void OpenArchive_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "압축 파일 열기", Filter = "압축 파일|*.zip;*.rar;*.7z;*.cbz;*.cbr;*.cb7;*.tar" };
        if (dialog.ShowDialog(this) == true) await OpenAsync(dialog.FileName);
    }
    /// <summary>
    /// Only the first dropped path is opened.
    /// </summary>
    async void Window_Drop(object sender, DragEventArgs e) { DropOverlay.Visibility = Visibility.Collapsed; if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0) await OpenAsync(paths[0]); }
    /// <summary>
    /// Only file drops are accepted, as copy, and the overlay appears only for them.
    /// </summary>
    void Window_DragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; DropOverlay.Visibility = e.Effects == DragDropEffects.Copy ? Visibility.Visible : Visibility.Collapsed; e.Handled = true; }

    void Search_Changed(object? sender, TextChangedEventArgs e) => ApplyFilter();
    void Sort_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();
    /// <summary>
    /// Leaving favourites also drops any face filter.
    /// </summary>
    void Library_Click(object sender, RoutedEventArgs e) { favoritesMode = false; faceResults = null; ClearFilterButton.Visibility = Visibility.Collapsed; CollectionTitle.Text = "모든 사진"; CollectionSubtitle.Text = $"{library.Count:N0}장의 사진"; ApplyFilter(); }
    void Favorites_Click(object sender, RoutedEventArgs e) { favoritesMode = true; faceResults = null; ClearFilterButton.Visibility = Visibility.Collapsed; CollectionTitle.Text = "즐겨찾기"; CollectionSubtitle.Text = "다시 보고 싶은 순간들"; ApplyFilter(); }
    /// <summary>
    /// Toggles the current image and stores the change in settings.
    /// </summary>
    void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (current == null) return;
        current.Favorite = !current.Favorite;
        // Any saved entry with the same `Id` is removed before adding, so favourites never hold
        // duplicates.
        settings.Favorites.RemoveAll(f => f.Id == current.Id);
        if (current.Favorite) settings.Favorites.Add(new SavedImage(current.FilePath, current.EntryKey, current.Size, current.Modified));
        // In favourites mode `current` is a rebuilt copy, so the matching library items are
        // updated separately.
        foreach (var item in library.Where(i => i.Id == current.Id)) item.Favorite = current.Favorite;
        SaveSettings();
        UpdateFavorite();
        // Re-filters so an unfavourited image leaves the favourites list at once.
        if (favoritesMode) ApplyFilter();
    }
    void UpdateFavorite()
    {
        FavoriteCount.Text = settings.Favorites.Count.ToString();
        FavoriteButton.Content = current?.Favorite == true ? "\uE735" : "\uE734";
        FavoriteButton.SetResourceReference(ForegroundProperty, current?.Favorite == true ? "Accent" : "Text");
    }
    void RefreshRecent()
    {
        RecentPanel.Children.Clear();
        // Lists only recent paths that still exist.
        foreach (var path in settings.Recent.Where(p => File.Exists(p) || Directory.Exists(p)))
        {
            var button = new Button
            {
                Style = (Style)FindResource("Nav"),
                ToolTip = path,
                Padding = new(12,10,8,10),
                Content = new TextBlock{Text=Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)),TextTrimming=TextTrimming.CharacterEllipsis,FontSize=11,MaxWidth=146}
            };
            // Each button opens its own path; the foreach variable is a fresh one per iteration.
            button.Click += async (_,_)=>await OpenAsync(path);
            RecentPanel.Children.Add(button);
        }
        // A placeholder appears when no recent path exists.
        if (RecentPanel.Children.Count == 0) RecentPanel.Children.Add(new TextBlock{Text="아직 열어본 항목이 없어요.",Foreground=(Brush)FindResource("Muted"),Margin=new(8,8,0,0),FontSize=10});
    }

    void Edit_Changed(object? sender, RoutedEventArgs? e)
    {
        if (!initialized || resetting || current == null) return;
        // Copies all four controls into a new record on any single change, then the debounce
        // renders it.
        edits = edits with
        {
            Brightness = BrightnessSlider.Value,
            Contrast = ContrastSlider.Value,
            Saturation = SaturationSlider.Value,
            Grayscale = GrayscaleCheck.IsChecked == true
        };
        ScheduleEdit();
    }

    void ScheduleEdit()
    {
        // Edited images show as stills, so animation stops as soon as an edit starts.
        animationTimer.Stop();
        editTimer.Stop();
        editTimer.Start();
        EditNote.Text = "보정 중 · 저장 시 정지 이미지 사본으로 저장됩니다.";
    }

    /// <summary>
    /// Adding 270 and taking mod 360 turns left by 90°: 0 becomes 270, and 90 becomes 0.
    /// </summary>
    void RotateLeft_Click(object sender, RoutedEventArgs e){ edits = edits with { Rotation=(edits.Rotation + 270) % 360 }; ScheduleEdit(); }
    void RotateRight_Click(object sender, RoutedEventArgs e){ edits = edits with { Rotation=(edits.Rotation + 90) % 360 }; ScheduleEdit(); }
    void Flip_Click(object sender, RoutedEventArgs e){ edits = edits with { Flip=!edits.Flip }; ScheduleEdit(); }
    void Crop_Click(object sender, RoutedEventArgs e){ edits = edits with { CenterCrop=!edits.CenterCrop }; ScheduleEdit(); }
    async void Reset_Click(object sender, RoutedEventArgs e)
    {
        ResetEdits();
        // Renders at once instead of waiting for the debounce.
        await RenderCurrentAsync();
    }
    void ResetEdits()
    {
        // `resetting` makes `Edit_Changed` ignore the slider writes below. The timer is then
        // stopped so a pending render of the old edits is dropped.
        resetting = true;
        edits = new EditSettings();
        BrightnessSlider.Value = 100;
        ContrastSlider.Value = 0;
        SaturationSlider.Value = 100;
        GrayscaleCheck.IsChecked = false;
        resetting = false;
        editTimer.Stop();
        EditNote.Text = "보정은 사본에만 저장됩니다.";
    }

    IReadOnlyList<ImageItem> ExportSelection()
    {
        // Selection is read from whichever list is showing.
        var selected = (galleryMode ? Gallery.SelectedItems : Filmstrip.SelectedItems).Cast<ImageItem>().Select(i=>i.Id).ToHashSet();
        // One or no selected item means the whole visible list. Three selected items give those
        // three, in `visible` order.
        return selected.Count <= 1 ? visible.ToList() : visible.Where(i=>selected.Contains(i.Id)).ToList();
    }

    async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (current == null || operationCancellation != null) return;
        // Item and edits are captured before the dialogs, so changes made while they are open do
        // not affect the saved copy.
        var item = current; var snapshot = edits;
        var options = new ExportDialog(this,1,true);
        if (options.ShowDialog() != true) return;
        var extension = options.Options.Format.ToLowerInvariant();
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title="사본 저장",
            FileName=Path.GetFileNameWithoutExtension(item.Name)+"_edited."+extension,
            Filter=extension.ToUpperInvariant()+" 이미지|*."+extension,
            OverwritePrompt=false
        };
        if (save.ShowDialog(this) != true) return;
        await RunOperation(async (progress, ct) => {
            await Task.Run(() => ImageService.Export(item, save.FileName, options.Options, snapshot, ct), ct);
            Status("사본 저장 완료 · " + save.FileName);
        });
    }

    async void Batch_Click(object sender, RoutedEventArgs e)
    {
        if (!HasImage || operationCancellation != null) return;
        var items = ExportSelection();
        var options = new ExportDialog(this,items.Count,false);
        if (options.ShowDialog()!=true) return;
        var folder = new Microsoft.Win32.OpenFolderDialog { Title="변환한 사진을 저장할 폴더" };
        if (folder.ShowDialog(this)!=true) return;
        await RunOperation(async (progress,ct)=>{
            // The shared progress reporter goes to the service. Afterwards, successes and failures
            // are counted and the first 12 failure messages are shown.
            var result = await Task.Run(() => ImageService.ExportBatch(items, folder.FolderName, options.Options, progress, ct),ct);
            Status($"일괄 변환 완료 · 성공 {result.Succeeded}장 / 실패 {result.Errors.Count}장");
            if(result.Errors.Count>0) MessageBox.Show(this,string.Join("\n",result.Errors.Take(12)),"일부 사진을 변환하지 못했습니다");
        });
    }

    async void Video_Click(object sender, RoutedEventArgs e)
    {
        if (!HasImage || operationCancellation!=null) return;
        // Looks up FFmpeg with the saved path. If none is found, the user picks `ffmpeg.exe` and
        // the choice is saved for next time.
        var ffmpeg = VideoService.FindFfmpeg(settings.FfmpegPath);
        if (ffmpeg == null)
        {
            MessageBox.Show(this,"동영상 만들기에는 FFmpeg가 필요합니다. 설치된 ffmpeg.exe를 선택하세요.\n앱의 tools 폴더에 넣어도 자동으로 인식합니다.","FFmpeg 연결");
            var dialog = new Microsoft.Win32.OpenFileDialog { Title="ffmpeg.exe 선택", Filter="FFmpeg|ffmpeg.exe" };
            if (dialog.ShowDialog(this) != true) return;
            ffmpeg = dialog.FileName;
            settings.FfmpegPath = ffmpeg;
            SaveSettings();
        }
        var items = ExportSelection();
        var options = new VideoDialog(this,items.Count);
        if (options.ShowDialog() != true) return;
        var save = new Microsoft.Win32.SaveFileDialog { Title="동영상 저장", FileName="Luma-slideshow.mp4", Filter="MP4 동영상|*.mp4", OverwritePrompt=false };
        if (save.ShowDialog(this)!=true) return;
        await RunOperation(async (progress,ct)=>{
            await Task.Run(()=>VideoService.ExportAsync(items,save.FileName,ffmpeg,options.Seconds,options.VideoWidth,options.VideoHeight,progress,ct),ct);
            Status("동영상 저장 완료 · " + save.FileName);
        });
    }
    async void Faces_Click(object sender, RoutedEventArgs e)
    {
        if (current == null) { Status("얼굴이 있는 사진을 먼저 열어 선택해 주세요."); return; }
        if (operationCancellation != null) return;
        // Reference image and candidate list are fixed before any await, so browsing during the
        // search does not change them.
        var selected = current; var candidates = visible.ToList();
        await RunOperation(async (progress,ct)=>{
            // Models are ensured first, inside the operation, so that step can be cancelled and
            // report progress.
            await faces.EnsureModelsAsync(progress,ct);
            progress.Report("선택한 사진에서 얼굴을 찾고 있습니다…");
            var detected = await Task.Run(()=>faces.Extract(selected,ct),ct);
            // Returning normally here ends the operation without the cancellation message.
            if (detected.Count == 0) { Status("선택한 사진에서 얼굴을 찾지 못했습니다. 정면 얼굴이 선명한 사진으로 시도해 주세요."); return; }
            var picker = new FacePicker(this, detected);
            if (picker.ShowDialog() != true || picker.Selected == null) return;
            // Compares the chosen face against every candidate, with 0.363 passed as the
            // threshold. The matched `Id`s then become a filter shown in the gallery.
            var result = await Task.Run(()=>faces.Search(picker.Selected,candidates,0.363,progress,ct),ct);
            faceResults = result.Matches.Select(m=>m.Item.Id).ToHashSet();
            ApplyFilter();
            ToggleGallery(true);
            ClearFilterButton.Visibility = Visibility.Visible;
            Status($"비슷한 얼굴이 있는 사진 {result.Matches.Count}장 · 분석 실패 {result.Errors.Count}장 · 결과는 참고용입니다.");
        });
    }
    void ClearFilter_Click(object sender, RoutedEventArgs e) { faceResults=null; ClearFilterButton.Visibility=Visibility.Collapsed; ApplyFilter(); Status("얼굴 검색 필터를 해제했습니다."); }
    async Task RunOperation(Func<IProgress<string>,CancellationToken,Task> operation)
    {
        // Only one operation runs at a time. Creating the source below is what takes the lock, and
        // `NotifyState` then turns editing off.
        if(operationCancellation!=null) return;
        StopSlideshow();
        operationCancellation=new();
        var ct=operationCancellation.Token;
        NotifyState();
        SetBusy("작업 준비 중…",true);
        // `Progress<T>` was created on the UI thread, so reports arrive there. They are ignored
        // after cancellation or once the operation has ended.
        var progress=new Progress<string>(message=>{if(!ct.IsCancellationRequested&&operationCancellation!=null){BusyText.Text=message;Status(message);}});
        try { await operation(progress,ct); }
        catch (OperationCanceledException) { Status("작업을 취소했습니다. 이미 완료된 출력 파일은 유지됩니다."); }
        catch (Exception ex) { ShowError("작업을 완료하지 못했습니다",ex); }
        finally { operationCancellation.Dispose(); operationCancellation=null; ClearBusy(); NotifyState(); }
    }
    /// <summary>
    /// Cancels only a `RunOperation` task; opening and decoding have their own sources.
    /// </summary>
    void Cancel_Click(object sender, RoutedEventArgs e) => operationCancellation?.Cancel();
    void SetBusy(string text,bool cancellable){ BusyText.Text=text; BusyBadge.Visibility=Visibility.Visible; CancelButton.Visibility=cancellable?Visibility.Visible:Visibility.Collapsed; }
    void ClearBusy()=>BusyBadge.Visibility=Visibility.Collapsed;
    void Status(string message)=>StatusText.Text=message;
    void ShowError(string title,Exception ex){ Status(title + " · " + ex.Message); MessageBox.Show(this,ex.Message,"Luma · "+title,MessageBoxButton.OK,MessageBoxImage.Warning);}
    /// <summary>
    /// Only I/O and access failures are caught and reported in the status bar; any other exception
    /// propagates.
    /// </summary>
    void SaveSettings() { try { SettingsStore.Save(settings); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status("설정을 저장하지 못했습니다 · " + ex.Message); } }

    /// <summary>
    /// Starting requires an image and leaves gallery mode. Each tick then advances through
    /// `Navigate`.
    /// </summary>
    void Slideshow_Click(object sender, RoutedEventArgs e) { if (slideTimer.IsEnabled) StopSlideshow(); else if (HasImage) { ToggleGallery(false); slideTimer.Start(); SlideshowButton.Content="\uE769"; Status($"슬라이드쇼 · {settings.SlideshowSeconds}초 간격 · Space로 정지"); } }
    void StopSlideshow() { slideTimer.Stop(); SlideshowButton.Content="\uE768"; }
    void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        fullScreen = !fullScreen;
        // Setting Normal first makes the switch to Maximized a real state change even when the
        // window was already maximized. The side columns collapse to zero width.
        if (fullScreen) { beforeFullscreen=WindowState; WindowState=WindowState.Normal; WindowState=WindowState.Maximized; SidebarColumn.Width=new(0); InspectorColumn.Width=new(0); Sidebar.Visibility=Inspector.Visibility=Visibility.Collapsed; }
        else { WindowState=beforeFullscreen; SidebarColumn.Width=new(208); InspectorColumn.Width=new(264); Sidebar.Visibility=Inspector.Visibility=Visibility.Visible; }
        UpdateZoom();
    }
    void Theme_Click(object sender,RoutedEventArgs e)
    {
        settings.LightTheme = !settings.LightTheme;
        ApplyTheme();
        SaveSettings();
    }
    void FileAssociations_Click(object sender, RoutedEventArgs e) => ShowFileAssociationDialog(false);

    void ShowFileAssociationDialog(bool firstRun)
    {
        if (disposed) return;
        // Pre-selects the saved extensions, or every supported one when none have been saved.
        var existing = settings.AssociatedExtensions.Count > 0
            ? settings.AssociatedExtensions
            : FileAssociationService.SupportedExtensions;
        var dialog = new FileAssociationDialog(this, existing, firstRun);
        var accepted = dialog.ShowDialog();
        // On first run the prompt is marked shown whatever the user chooses, so it never appears
        // again on its own.
        if (firstRun)
        {
            settings.AssociationPromptShown = true;
            SaveSettings();
        }
        if (accepted != true || dialog.Choice == AssociationChoice.Skip)
        {
            if (firstRun) Status("파일 연결은 왼쪽 ‘파일 연결 설정’에서 언제든 바꿀 수 있습니다.");
            return;
        }

        try
        {
            // Extensions are saved only after registration succeeds. A failure from any listed
            // exception type leaves the saved set unchanged.
            FileAssociationService.Register(dialog.SelectedExtensions);
            settings.AssociatedExtensions = dialog.SelectedExtensions.ToList();
            SaveSettings();
            if (dialog.Choice == AssociationChoice.RegisterAndChooseDefaults)
                FileAssociationService.OpenDefaultAppsSettings();
            Status($"연결 프로그램에 이미지 형식 {dialog.SelectedExtensions.Count}종을 등록했습니다.");
            MessageBox.Show(this,
                dialog.Choice == AssociationChoice.RegisterAndChooseDefaults
                ? "Luma를 Windows 연결 프로그램에 등록했습니다. Windows 설정에서 형식별 기본 앱을 선택해 주세요."
                : "Luma를 이미지 형식의 연결 프로그램으로 등록했습니다. 파일에서 ‘연결 프로그램’을 선택해 사용할 수 있습니다.",
                "Luma · 파일 연결 설정", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or System.Security.SecurityException or IOException or InvalidOperationException)
        {
            Status("파일 연결 등록 실패 · " + ex.Message);
            MessageBox.Show(this, "Windows에 파일 연결을 등록하지 못했습니다. 다시 시도해 주세요.\n\n" + ex.Message, "Luma · 파일 연결 설정", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    void ApplyTheme()
    {
        // Names and colours are paired by index, so both arrays need the same length and order.
        string[] names={"Bg","Panel","Surface","Hover","Line","Text","Muted","Accent","AccentText"};
        var light=settings.LightTheme;
        string[] colors = light
            ? ["#F1F4EF","#FCFDFB","#E6EDE2","#D6E1D2","#D6DED2","#233021","#65725F","#547E31","#FFFFFF"]
            : ["#111413","#181C1A","#222824","#2D3530","#303832","#EDF2ED","#A2ADA5","#C4EF9B","#1B3012"];
        for (int i=0;i<names.Length;i++)
            Application.Current.Resources[names[i]]=new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i]));
    }
    void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // F11 works everywhere, even while typing.
        if (e.Key == Key.F11) { Fullscreen_Click(this,e); e.Handled=true; return; }
        // Ctrl shortcuts work even while a text box has focus. Unhandled Ctrl keys return
        // unhandled.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.O: OpenFile_Click(this,e); break;
                case Key.F: SearchBox.Focus(); break;
                case Key.S: Save_Click(this,e); break;
                default: return;
            }
            e.Handled=true;
            return;
        }
        // Plain keys are left to text boxes, sliders and combo boxes, so arrows and letters keep
        // their normal behaviour there.
        var typing = e.OriginalSource is TextBox || Keyboard.FocusedElement is TextBox or Slider or ComboBox;
        if (typing) return;
        switch (e.Key)
        {
            case Key.Left: Navigate(-1); break;
            case Key.Right: Navigate(1); break;
            case Key.Space: Slideshow_Click(this,e); break;
            case Key.F: Favorite_Click(this,e); break;
            // Rotation through R follows `CanEdit`, so it is blocked while an operation runs.
            case Key.R: if (CanEdit) RotateRight_Click(this,e); break;
            case Key.G: ToggleGallery(!galleryMode); break;
            case Key.D0: Fit_Click(this,e); break;
            case Key.D1: ActualSize_Click(this,e); break;
            case Key.OemPlus: case Key.Add: ChangeZoom(1.25); break;
            case Key.OemMinus: case Key.Subtract: ChangeZoom(.8); break;
            // Escape always stops the slideshow, then leaves full screen if active, otherwise
            // leaves the gallery.
            case Key.Escape:
                StopSlideshow();
                if (fullScreen) Fullscreen_Click(this,e);
                else if (galleryMode) ToggleGallery(false);
                break;
            case Key.F1: Help_Click(this,e); break;
            default: return;
        }
        e.Handled=true;
    }
    /// <summary>
    /// Opens the Samples folder beside the executable.
    /// </summary>
    async void Sample_Click(object sender,RoutedEventArgs e)=>await OpenAsync(Path.Combine(AppContext.BaseDirectory,"Samples"));
    void Help_Click(object sender, RoutedEventArgs e) => MessageBox.Show(this,"Luma 이미지 뷰어\n\nCtrl+O  파일 열기    Ctrl+F  파일명 검색\n← / →  이전 / 다음 사진\n휠  확대·축소    드래그  확대된 사진 이동\n0  화면 맞춤    1  원본 크기\nR  회전    F  즐겨찾기    G  격자 보기\nCtrl+S  보정한 사본 저장\nSpace  슬라이드쇼    F11  전체 화면\nEsc  슬라이드쇼·전체 화면 종료\n\nCtrl / Shift 클릭으로 여러 사진 선택\n일괄 변환·동영상: 여러 장을 선택하면 선택 항목만,\n그 외에는 현재 목록 전체를 사용합니다. 보정은 사본 저장에 적용됩니다.\n\n얼굴로 찾기: 기준 사진 선택 → 얼굴 선택 → 현재 목록 검색\n처음 사용 시 약 39 MB 모델 다운로드, 이후 오프라인 처리\n\n애니메이션 보정·변환은 첫 프레임을 저장합니다.\nPDF/EPS, 암호화 압축 파일은 지원하지 않습니다.\nHEIC·RAW는 파일의 코덱/카메라에 따라 지원이 달라집니다.","Luma · 사용 안내");
    void Minimize_Click(object sender,RoutedEventArgs e)=>WindowState=WindowState.Minimized;
    void Maximize_Click(object sender,RoutedEventArgs e)=>WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
    void Close_Click(object sender,RoutedEventArgs e)=>Close();
    /// <summary>
    /// Closing waits for any running operation to unwind before cleanup.
    /// </summary>
    async void Window_Closing(object? sender,System.ComponentModel.CancelEventArgs e)
    {
        if (disposed) return;
        // The close is cancelled and the operation asked to stop. This handler polls every 100 ms
        // until `RunOperation`'s finally clears the field, then closes again; the second pass
        // finds no operation.
        if (operationCancellation != null)
        {
            e.Cancel = true;
            operationCancellation.Cancel();
            Status("작업을 취소하고 안전하게 종료합니다…");
            while (operationCancellation != null)
                await Task.Delay(100);
            Close();
            return;
        }
        // Set before cleanup so a repeat `Closing` returns at once. Background work is then
        // cancelled, timers stopped, the face service disposed and settings saved.
        disposed = true;
        openCancellation.Cancel();
        viewCancellation.Cancel();
        thumbnailCancellation.Cancel();
        slideTimer.Stop();
        animationTimer.Stop();
        editTimer.Stop();
        faces.Dispose();
        SaveSettings();
    }
}
