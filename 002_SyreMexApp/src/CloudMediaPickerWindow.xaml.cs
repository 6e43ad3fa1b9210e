/*
 * Shows a dialog that lists media assets from an "official" and a "personal" scope, lets the user
 * filter, preview and upload them, and on confirmation downloads the chosen ones to local files.
 * Loading starts on Loaded: each allowed type is listed from both scopes at once, the results are
 * merged into Assets, and thumbnails then load in the background under a cancellable token. The
 * four async entry points (load, select, preview, upload) share the _busy flag and return early
 * while it is set, and SetBusy disables the controls meanwhile. Callers read SelectedAssets and
 * SelectedLocalPaths, or their first entries SelectedAsset and SelectedLocalPath, after ShowDialog
 * returns true. Closing the window cancels thumbnail work and disposes the inline preview.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SyreMex.App.Services;
using Microsoft.Win32;

namespace SyreMex.App;

public partial class CloudMediaPickerWindow : Window
{
    /// <summary>
    /// Used for listing, uploading and the media policy, and handed to the cache and thumbnail
    /// services so they can fetch content.
    /// </summary>
    private readonly SelvaLixLibraryClient _library;
    private readonly CloudMediaCacheService _cache;
    /// <summary>
    /// Drives how many list requests are made, which listed items are kept, the description text
    /// and the upload file filter.
    /// </summary>
    private readonly HashSet<string> _allowedMediaTypes;
    private readonly bool _allowMultipleSelection;
    private readonly ICollectionView _assetsView;
    /// <summary>
    /// Token source for the current thumbnail batch; each reload cancels the previous batch before
    /// starting a new one.
    /// </summary>
    private CancellationTokenSource? _thumbnailCts;
    /// <summary>
    /// The asset the user last clicked or last added to the selection, so that Preview shows that
    /// item instead of the first selected one when several are selected.
    /// </summary>
    private CloudAssetItem? _lastClickedAsset;
    /// <summary>
    /// Set only through SetBusy around each async operation, so re-entry from a double click or
    /// repeated button press is ignored.
    /// </summary>
    private bool _busy;

    public ObservableCollection<CloudAssetItem> Assets { get; } = new();
    /// <summary>
    /// Parallel lists with matching indexes; they keep their empty defaults unless a selection
    /// finishes without error.
    /// </summary>
    public IReadOnlyList<CloudAssetItem> SelectedAssets { get; private set; } = Array.Empty<CloudAssetItem>();
    public IReadOnlyList<string> SelectedLocalPaths { get; private set; } = Array.Empty<string>();

    public CloudMediaPickerWindow(
        SelvaLixLibraryClient library,
        CloudMediaCacheService cache,
        IEnumerable<string> allowedMediaTypes,
        string title,
        bool allowMultipleSelection = false)
    {
        InitializeComponent();
        _library = library;
        _cache = cache;
        // SetEquals below uses this case-insensitive comparer, so a caller passing {"Audio"} still
        // gets the audio-specific texts.
        _allowedMediaTypes = new HashSet<string>(allowedMediaTypes, StringComparer.OrdinalIgnoreCase);
        _allowMultipleSelection = allowMultipleSelection;
        HeadingText.Text = title;
        // The audio text is used only when audio is the sole type; {"audio","image"} falls through
        // to the image/video texts.
        DescriptionText.Text = _allowedMediaTypes.SetEquals(new[] { "audio" })
            ? "Elige un sonido de la Biblioteca oficial o de Mi biblioteca."
            : allowMultipleSelection
                ? "Elige una o varias imágenes o videos. Usa Ctrl o Shift para seleccionar varios recursos."
                : "Elige una imagen o un video de la Biblioteca oficial o de Mi biblioteca.";
        AssetsList.SelectionMode = allowMultipleSelection
            ? SelectionMode.Extended
            : SelectionMode.Single;
        SelectButton.Content = allowMultipleSelection ? "Usar recursos" : "Usar recurso";

        // The list binds to this view rather than to Assets, so filtering hides items without
        // removing them; FilterAsset runs for each item on every Refresh.
        _assetsView = CollectionViewSource.GetDefaultView(Assets);
        _assetsView.Filter = FilterAsset;
        AssetsList.ItemsSource = _assetsView;
        // Loading waits for Loaded so the window exists as owner of any error MessageBox;
        // LoadAssetsAsync catches its own exceptions.
        Loaded += async (_, _) => await LoadAssetsAsync();
        Closed += CloudMediaPickerWindow_Closed;
    }

    public CloudAssetItem? SelectedAsset { get; private set; }
    public string? SelectedLocalPath { get; private set; }

    private async Task LoadAssetsAsync()
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            // One request per allowed type and scope, so two allowed types produce four concurrent
            // requests.
            var tasks = _allowedMediaTypes.SelectMany(type => new[]
            {
                _library.ListAsync("official", type),
                _library.ListAsync("personal", type),
            }).ToArray();
            // If any request fails, WhenAll throws and the catch runs with Assets left as it was;
            // partial results are not shown.
            await Task.WhenAll(tasks);
            // Merges all results, drops types outside the allowed set and keeps one item per scope
            // and id; the same id in both scopes stays twice because the key includes the scope.
            // Official items sort first, then by name ignoring case.
            var items = tasks
                .SelectMany(task => task.Result)
                .Where(item => _allowedMediaTypes.Contains(item.MediaType))
                .GroupBy(item => $"{item.Scope}:{item.Id}", StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(item => item.Scope == "official" ? 0 : 1)
                .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            // The old items are being replaced, so a remembered click would point to an item no
            // longer in the list.
            _lastClickedAsset = null;
            Assets.Clear();
            foreach (var item in items) Assets.Add(item);
            RefreshAssetFilter();
            SetState($"{Assets.Count} recurso(s) compatible(s).");
            // Runs without being awaited so the list is usable while thumbnails arrive.
            StartThumbnailLoading(items);
        }
        catch (Exception ex)
        {
            SetState(ex.Message, true);
            MessageBox.Show(this, ex.Message, "No se pudo consultar la Biblioteca",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    private async Task SelectCurrentAsync()
    {
        if (_busy) return;
        // Single mode uses SelectedItem; items[0] becomes SelectedAsset either way.
        var items = _allowMultipleSelection
            ? AssetsList.SelectedItems.Cast<CloudAssetItem>().ToArray()
            : AssetsList.SelectedItem is CloudAssetItem asset
                ? new[] { asset }
                : Array.Empty<CloudAssetItem>();
        // Covers a double click with nothing selected.
        if (items.Length == 0) return;
        SetBusy(true);
        SetState(items.Length == 1
            ? $"Preparando '{items[0].DisplayName}'…"
            : $"Preparando {items.Length} recursos…");
        try
        {
            var paths = new List<string>(items.Length);
            // Downloads run one at a time; the first failure ends the loop in the catch, the
            // selection properties stay unset and the dialog stays open.
            for (var index = 0; index < items.Length; index++)
            {
                var current = items[index];
                if (items.Length > 1)
                    SetState($"Preparando {index + 1} de {items.Length}: {current.DisplayName}…");
                var localPath = await _cache.GetOrDownloadAsync(_library, current);
                // A thumbnail is built from the downloaded file only when none was loaded yet.
                current.ThumbnailSource ??= await CloudThumbnailService.Shared.CreateFromLocalFileAsync(current, localPath);
                paths.Add(localPath);
            }
            SelectedAssets = items;
            SelectedLocalPaths = paths;
            SelectedAsset = items[0];
            SelectedLocalPath = paths[0];
            // Setting DialogResult closes the dialog, so the selection properties are assigned
            // first.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            SetState(ex.Message, true);
            MessageBox.Show(this, ex.Message, "No se pudo preparar el recurso",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    private async void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the last clicked asset among several selected; the loading state shows before
        // the download begins.
        var item = PreviewAsset();
        if (_busy || item is null) return;
        InlinePreviewBorder.Visibility = Visibility.Visible;
        InlinePreview.ShowLoading(item);

        SetBusy(true);
        try
        {
            var localPath = await _cache.GetOrDownloadAsync(_library, item);
            item.ThumbnailSource ??= await CloudThumbnailService.Shared.CreateFromLocalFileAsync(item, localPath);
            // The inline player can't play WebM; the preview window plays it through WebView2, on a
            // temporary copy that it deletes when it closes.
            if (item.IsWebMVideo)
            {
                InlinePreviewBorder.Visibility = Visibility.Collapsed;
                // Creates the temp folder if needed; a GUID file name keeps copies from several
                // open previews apart.
                var temporaryPath = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SelvaLix-Preview")).FullName,
                    Guid.NewGuid().ToString("N") + ".webm");
                File.Copy(localPath, temporaryPath);
                // Shown non-modally, so the picker stays usable while the preview window is open.
                new MediaPreviewWindow(item, temporaryPath) { Owner = this }.Show();
                SetState($"Vista previa abierta: {item.DisplayName}.");
                // Returning inside try still runs the finally block, so the busy state is cleared.
                return;
            }
            await InlinePreview.ShowAsync(item, localPath);
            SetState($"Vista previa lista: {item.DisplayName}.");
        }
        catch (Exception ex)
        {
            SetState(ex.Message, true);
            MessageBox.Show(this, ex.Message, "No se pudo preparar la vista previa",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// This preview event fires before selection changes, recording the clicked item even when a
    /// Ctrl-click deselects it; SelectionChanged then corrects that. Clicks outside any item give
    /// no container and change nothing.
    /// </summary>
    private void AssetsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        var container = ItemsControl.ContainerFromElement(AssetsList, source) as ListBoxItem;
        if (container?.DataContext is CloudAssetItem clicked) _lastClickedAsset = clicked;
    }

    private void AssetsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // If the remembered asset is no longer selected, falls back to the last entry of
        // SelectedItems, or null when nothing is selected.
        var added = e.AddedItems.OfType<CloudAssetItem>().LastOrDefault();
        if (added is not null) _lastClickedAsset = added;
        if (_lastClickedAsset is not null && !AssetsList.SelectedItems.Contains(_lastClickedAsset))
            _lastClickedAsset = AssetsList.SelectedItems.Cast<CloudAssetItem>().LastOrDefault();
        RefreshSelectionButtons();
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshAssetFilter();

    private void ScopeFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshAssetFilter();

    /// <summary>
    /// Clearing raises TextChanged, which refreshes the filter.
    /// </summary>
    private void ClearSearchButton_Click(object sender, RoutedEventArgs e) => SearchTextBox.Clear();

    private void InlinePreview_CloseRequested(object? sender, EventArgs e)
    {
        InlinePreviewBorder.Visibility = Visibility.Collapsed;
    }

    private async void AssetsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await SelectCurrentAsync();
    private async void SelectButton_Click(object sender, RoutedEventArgs e) => await SelectCurrentAsync();
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadAssetsAsync();
    private async void UploadPersonalButton_Click(object sender, RoutedEventArgs e) => await UploadPersonalAsync();
    /// <summary>
    /// Closes the dialog with false; the selection properties keep their defaults.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async Task UploadPersonalAsync()
    {
        if (_busy) return;
        var picker = new OpenFileDialog
        {
            Title = "Subir recurso a Mi biblioteca",
            Filter = UploadFilter(),
            Multiselect = true,
        };
        if (picker.ShowDialog(this) != true) return;
        string? singleDisplayName = null;
        // Only a single file gets a name prompt; cancelling the prompt cancels the upload.
        if (picker.FileNames.Length == 1)
        {
            var namePrompt = new NamePromptWindow(
                "Nombre del recurso",
                "Este archivo se guardará en Mi biblioteca y quedará listo para seleccionarlo.",
                Path.GetFileNameWithoutExtension(picker.FileName))
            { Owner = this };
            if (namePrompt.ShowDialog() != true) return;
            singleDisplayName = namePrompt.ResultName;
        }
        SetBusy(true);
        SetState($"Validando {picker.FileNames.Length} archivo(s)…");
        try
        {
            // Policy and existing personal items load concurrently; listing "personal" without a
            // type makes every existing file count toward the quota used.
            var policyTask = _library.GetMediaPolicyAsync();
            var existingTask = _library.ListAsync("personal");
            await Task.WhenAll(policyTask, existingTask);
            var plan = CloudMediaUploadPolicy.CreatePlan(
                picker.FileNames,
                await policyTask,
                _allowedMediaTypes,
                existingTask.Result.Sum(item => item.SizeBytes),
                enforcePersonalQuota: true);
            // The typed name applies only if the file survived the policy check; a rejected file
            // leaves no candidate to rename.
            if (singleDisplayName is not null && plan.Candidates.Count == 1)
                plan = plan with
                {
                    Candidates = [plan.Candidates[0] with { DisplayName = singleDisplayName }],
                };
            if (plan.Candidates.Count == 0)
            {
                var unsupported = CloudMediaUploadPolicy.RejectionSummary(plan.Rejected);
                SetState("Ningún archivo cumple los límites de carga.", true);
                MessageBox.Show(this, unsupported, "Archivos no admitidos",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Multi-file uploads ask for confirmation and list what will be skipped; a single file
            // uploads directly.
            if (picker.FileNames.Length > 1)
            {
                var rejectedSummary = plan.Rejected.Count == 0
                    ? string.Empty
                    : $"\n\nSe omitirán {plan.Rejected.Count} archivo(s):\n{CloudMediaUploadPolicy.RejectionSummary(plan.Rejected)}";
                var confirmation = CloudMediaUploadPolicy.Summary(plan)
                    + ".\nLos nombres visibles se tomarán de los nombres de archivo."
                    + rejectedSummary
                    + "\n\n¿Continuar con la carga?";
                if (MessageBox.Show(this, confirmation, "Confirmar carga múltiple",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    SetState("Carga múltiple cancelada.");
                    return;
                }
            }
            var uploadedCount = 0;
            // Seeded with the policy rejections so the final summary reports them together with
            // upload errors.
            var failures = plan.Rejected.ToList();
            var uploadedItems = new List<CloudAssetItem>();
            CloudAssetItem? lastUploaded = null;
            for (var index = 0; index < plan.Candidates.Count; index++)
            {
                var candidate = plan.Candidates[index];
                SetState($"Subiendo {index + 1} de {plan.Candidates.Count}: {Path.GetFileName(candidate.FilePath)}…");
                try
                {
                    var uploaded = await _library.UploadAsync("personal", candidate.FilePath, candidate.DisplayName);
                    // A failed cache copy is ignored; the upload still counts and the asset is
                    // downloaded again when needed.
                    try { await _cache.StoreLocalCopyAsync(uploaded, candidate.FilePath); }
                    catch { }
                    uploaded.ThumbnailSource = await CloudThumbnailService.Shared.CreateFromLocalFileAsync(
                        uploaded,
                        candidate.FilePath);
                    // Added straight to Assets; the filter refresh after the loop decides whether
                    // it is visible.
                    Assets.Add(uploaded);
                    uploadedItems.Add(uploaded);
                    lastUploaded = uploaded;
                    uploadedCount++;
                }
                catch (Exception ex)
                {
                    // One failed file does not stop the remaining uploads.
                    failures.Add($"{Path.GetFileName(candidate.FilePath)}: {ex.Message}");
                }
            }
            RefreshAssetFilter();
            if (lastUploaded is not null)
            {
                // New items are personal, so the search is cleared and an official-only filter is
                // switched to the first scope entry before selecting them.
                SearchTextBox.Clear();
                if (SelectedScope == "official") ScopeFilterComboBox.SelectedIndex = 0;
                if (_allowMultipleSelection)
                {
                    AssetsList.SelectedItems.Clear();
                    foreach (var item in uploadedItems)
                        AssetsList.SelectedItems.Add(item);
                }
                else AssetsList.SelectedItem = lastUploaded;
                AssetsList.ScrollIntoView(lastUploaded);
            }
            var suffix = failures.Count == 0 ? "." : $" y {failures.Count} omitido(s).";
            var message = $"Carga terminada: {uploadedCount} archivo(s) agregado(s) a Mi biblioteca{suffix}";
            // Shown as an error only when there were failures and nothing uploaded; mixed results
            // use the normal style plus the warning box.
            SetState(message, failures.Count > 0 && uploadedCount == 0);
            if (failures.Count > 0)
                MessageBox.Show(this, CloudMediaUploadPolicy.RejectionSummary(failures), "Resumen de la carga",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            SetState(ex.Message, true);
            MessageBox.Show(this, ex.Message, "No se pudo subir el archivo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        AssetsList.IsEnabled = !busy;
        UploadPersonalButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        SearchTextBox.IsEnabled = !busy;
        ScopeFilterComboBox.IsEnabled = !busy;
        // Clear stays disabled while the search box is empty or whitespace.
        ClearSearchButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(SearchTextBox.Text);
        RefreshSelectionButtons();
    }

    private void RefreshSelectionButtons()
    {
        var selected = AssetsList.SelectedItems.Count > 0;
        PreviewButton.IsEnabled = !_busy && selected;
        SelectButton.IsEnabled = !_busy && selected;
    }

    /// <summary>
    /// Returns the last clicked asset if it is still selected and passes the current filter;
    /// otherwise SelectedItem, or null with no selection.
    /// </summary>
    private CloudAssetItem? PreviewAsset()
    {
        if (_lastClickedAsset is not null && AssetsList.SelectedItems.Contains(_lastClickedAsset)
            && _assetsView.Cast<CloudAssetItem>().Contains(_lastClickedAsset))
            return _lastClickedAsset;
        return AssetsList.SelectedItem as CloudAssetItem;
    }

    /// <summary>
    /// Picks the message by reason: no assets at all, an empty scope without a search, or a search
    /// with no matches.
    /// </summary>
    private void RefreshEmptyState()
    {
        var empty = _assetsView.IsEmpty;
        EmptyText.Text = Assets.Count == 0
            ? "No hay recursos compatibles. Puedes agregarlos ahora con ‘Agregar archivos’."
            : string.IsNullOrWhiteSpace(SearchTextBox.Text)
                ? SelectedScope == "personal"
                    ? "Mi biblioteca no tiene recursos compatibles. Puedes agregarlos con ‘Agregar archivos’."
                    : "La Biblioteca oficial no tiene recursos compatibles."
                : "No hay archivos cuyo nombre coincida con la búsqueda.";
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        AssetsList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Tag of the chosen scope item, or empty for no selection or no Tag; the null check covers
    /// events raised during InitializeComponent before the field is set.
    /// </summary>
    private string SelectedScope => (ScopeFilterComboBox?.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

    private bool FilterAsset(object? value)
    {
        // An empty scope matches every scope; name matching is left to CloudAssetSearch.
        if (value is not CloudAssetItem asset) return false;
        var visibleScope = SelectedScope;
        return (visibleScope.Length == 0 || string.Equals(asset.Scope, visibleScope, StringComparison.OrdinalIgnoreCase))
               && CloudAssetSearch.MatchesName(asset, SearchTextBox.Text);
    }

    private void RefreshAssetFilter()
    {
        // TextChanged or SelectionChanged can fire during InitializeComponent, before the
        // constructor assigns the view.
        if (_assetsView is null) return;
        _assetsView.Refresh();
        // Counts visible items by enumerating the filtered view, e.g. "3 de 10" with a search
        // active versus "10 en total" without a filter.
        var visibleCount = _assetsView.Cast<object>().Count();
        var hasFilter = !string.IsNullOrWhiteSpace(SearchTextBox.Text);
        FilterResultText.Text = hasFilter || SelectedScope.Length > 0
            ? $"{visibleCount} de {Assets.Count}"
            : $"{Assets.Count} en total";
        ClearSearchButton.IsEnabled = !_busy && hasFilter;
        RefreshEmptyState();
    }

    private void SetState(string message, bool error = false)
    {
        StateText.Text = message;
        // Errors use red text and a red indicator; normal states use the MutedTextBrush resource
        // and a green indicator.
        StateText.Foreground = error
            ? new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50))
            : (Brush)FindResource("MutedTextBrush");
        StateIndicator.Fill = error
            ? new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50))
            : new SolidColorBrush(Color.FromRgb(0x48, 0xC7, 0x74));
    }

    private void StartThumbnailLoading(IReadOnlyList<CloudAssetItem> items)
    {
        // Cancels any running batch so a reload does not leave two batches writing thumbnails.
        CancelThumbnailLoading();
        _thumbnailCts = new CancellationTokenSource();
        // The task is discarded; LoadThumbnailsAsync swallows cancellation itself.
        _ = LoadThumbnailsAsync(items, _thumbnailCts.Token);
    }

    private async Task LoadThumbnailsAsync(IReadOnlyList<CloudAssetItem> items, CancellationToken cancellationToken)
    {
        try
        {
            // Only images and videos get thumbnails here, all loaded concurrently; audio items
            // keep none.
            await Task.WhenAll(items
                .Where(item => item.MediaType is "image" or "video")
                .Select(async item => item.ThumbnailSource = await CloudThumbnailService.Shared.LoadAsync(
                    _library,
                    item,
                    cancellationToken)));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Cancels and disposes, then clears the field so a second call does nothing.
    /// </summary>
    private void CancelThumbnailLoading()
    {
        _thumbnailCts?.Cancel();
        _thumbnailCts?.Dispose();
        _thumbnailCts = null;
    }

    private async void CloudMediaPickerWindow_Closed(object? sender, EventArgs e)
    {
        CancelThumbnailLoading();
        // Closed can run after selection or cancel; the inline player is released in both cases.
        await InlinePreview.DisposeAsync();
    }

    /// <summary>
    /// Picks a filter by exact type set; any other combination, such as image plus video, gets the
    /// combined list whose first entry covers both.
    /// </summary>
    private string UploadFilter() => _allowedMediaTypes.SetEquals(new[] { "audio" })
        ? "Audio|*.mp3;*.wav;*.ogg;*.oga;*.m4a"
        : _allowedMediaTypes.SetEquals(new[] { "image" })
            ? "Imágenes|*.png;*.jpg;*.jpeg;*.gif;*.webp"
            : _allowedMediaTypes.SetEquals(new[] { "video" })
                ? "Videos|*.webm;*.mp4;*.mov;*.m4v"
                : "Imágenes y videos|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.webm;*.mp4;*.mov;*.m4v|Imágenes|*.png;*.jpg;*.jpeg;*.gif;*.webp|Videos|*.webm;*.mp4;*.mov;*.m4v";
}
