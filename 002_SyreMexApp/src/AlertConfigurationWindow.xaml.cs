/*
 * Edits one assignment's alert, or a gift challenge, in a dialog that fills its controls from the
 * passed item and keeps the chosen media in an observable list. Each button handler reads the
 * controls into a detached snapshot through Snapshot. Test sends that copy to TestRequested
 * subscribers. Save copies the values back into the original item and closes with a true
 * DialogResult. Media previews load in the background and share one cancellation source, which is
 * cancelled when the window closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SyreMex.App.Services;
using SyreMex.App.ViewModels;

namespace SyreMex.App;

public partial class AlertConfigurationWindow : Window
{
    private readonly AssignmentListItem _source;
    private readonly Func<int,string?>? _publicChannelUrl;
    private readonly bool _general;
    private readonly bool _challenge;
    private readonly SelvaLixLibraryClient _library;
    private readonly CloudMediaCacheService _cache;
    private readonly int? _maximumMedia;
    private readonly ObservableCollection<AlertMediaOptionItem> _mediaOptions = [];
    /// <summary>
    /// Cancelled on Closed so previews that finish after the window is gone are not assigned.
    /// </summary>
    private readonly CancellationTokenSource _previewCts = new();
    public event EventHandler<AssignmentListItem>? TestRequested;

    /// <summary>
    /// The general and challenge flags choose the heading, channel list and saved channel field. A
    /// null maximumMedia or maximumChannels means no limit.
    /// </summary>
    public AlertConfigurationWindow(AssignmentListItem assignment,SelvaLixLibraryClient library,CloudMediaCacheService cache,Func<int,string?>? publicChannelUrl=null,bool general=false,int? maximumMedia=null,int? maximumChannels=null,bool challenge=false)
    {
        InitializeComponent();
        _source=assignment;_library=library;_cache=cache;_publicChannelUrl=publicChannelUrl;_general=general;_challenge=challenge;_maximumMedia=maximumMedia;
        HeadingText.Text=challenge?"Reto por regalo":general?"Alerta general":"Alerta de la asignación";
        AssignmentText.Text=(general||challenge)?assignment.EventName:assignment.EventName+" → "+assignment.EntityDisplayName;
        EnabledCheckBox.IsChecked=assignment.AlertEnabled;
        // Challenges allow up to 600000 ms in 1000 ms steps, and the duration is set only after
        // the range is widened. Setting it first could clip a long stored value to the default
        // maximum.
        if(challenge){DurationInput.Maximum=600000;DurationInput.Increment=1000;}
        DurationInput.Value=assignment.AlertDurationMs;
        var channels=general?AlertChannels.GeneralOptions:AlertChannels.GameOptions;
        // With maximumChannels 2, only the first two channel options are offered.
        AlertChannelComboBox.ItemsSource=maximumChannels is int maximumChannels_?channels.Take(maximumChannels_).ToArray():channels;
        AlertChannelComboBox.SelectedValue=general?assignment.GeneralAlertChannel:assignment.GameAlertChannel;
        SelectByTag(PositionComboBox,assignment.AlertPosition);
        SelectByTag(SizeComboBox,assignment.AlertSize);
        SelectByTag(EnterAnimationComboBox,assignment.AlertEnterAnimation);
        SelectByTag(ExitAnimationComboBox,assignment.AlertExitAnimation);
        MediaOptionsListBox.ItemsSource=_mediaOptions;
        // Paths and references are paired by index; a path with no matching reference gets null.
        for(var index=0;index<assignment.AlertMediaPaths.Count;index++)
        { var reference=index<assignment.AlertMediaReferences.Count?assignment.AlertMediaReferences[index]:null;AddMediaOption(assignment.AlertMediaPaths[index],reference,null); }
        RefreshMediaList();
        // Runs after the common setup because it overrides controls that setup has already filled,
        // such as the enabled checkbox.
        if(challenge) ApplyChallengeMode(assignment);
        Closed+=(_,_)=>_previewCts.Cancel();
        UpdateUrl();
    }

    private void ApplyChallengeMode(AssignmentListItem item)
    {
        // A challenge is always enabled, so the hidden checkbox is forced on and Snapshot reads
        // true.
        EnabledCheckBox.IsChecked=true;
        EnabledCheckBox.Visibility=Visibility.Collapsed;
        ChannelLabelText.Visibility=Visibility.Collapsed;
        AlertChannelComboBox.Visibility=Visibility.Collapsed;
        UrlPanel.Visibility=Visibility.Collapsed;
        AlertDescriptionText.Text="El reto reproduce el video o muestra la imagen, con el título debajo en grande. Arriba se ve la foto y el nombre de quien mandó el regalo.";
        ChallengePanel.Visibility=Visibility.Visible;
        ChallengeTitleTextBox.Text=item.ChallengeTitle;
    }

    /// <summary>
    /// Falls back to channel 1 when nothing is selected or the value is not an int.
    /// </summary>
    private int SelectedChannel()=>AlertChannelComboBox.SelectedValue is int value?value:1;
    private void UpdateUrl()=>UrlTextBox.Text=_publicChannelUrl?.Invoke(SelectedChannel())??"Configura el enlace público desde el menú Alertas";
    /// <summary>
    /// Builds a copy of the source with the dialog's current values, so Test can run without
    /// changing the original. The Id is copied explicitly onto the clone, and only the channel
    /// field for the current mode is written.
    /// </summary>
    private AssignmentListItem Snapshot()
    {
        var snapshot=_source.Clone();
        snapshot.Id=_source.Id;
        snapshot.AlertEnabled=EnabledCheckBox.IsChecked==true;
        snapshot.AlertDurationMs=DurationInput.Value;
        if(_challenge)snapshot.ChallengeTitle=ChallengeTitleTextBox.Text.Trim();
        else if(_general)snapshot.GeneralAlertChannel=SelectedChannel();else snapshot.GameAlertChannel=SelectedChannel();
        snapshot.SetAlertMedia(_mediaOptions.Select(option=>option.Path),_mediaOptions.Select(option=>option.Reference));
        // Each combo falls back to a fixed default tag when nothing is selected. The avatar flag
        // has no control and is always true.
        snapshot.AlertShowAvatar=true;snapshot.AlertPosition=SelectedTag(PositionComboBox,"Center");snapshot.AlertSize=SelectedTag(SizeComboBox,"Large");
        snapshot.AlertEnterAnimation=SelectedTag(EnterAnimationComboBox,"Scale");
        snapshot.AlertExitAnimation=SelectedTag(ExitAnimationComboBox,"Fade");
        return snapshot;
    }

    private void TestButton_Click(object sender,RoutedEventArgs e)
    {
        var snapshot=Snapshot();
        // Refuses to test if any cached media file has been deleted since it was chosen.
        if(snapshot.AlertMediaPaths.Any(path=>!File.Exists(path)))
        { MessageBox.Show(this,"Uno o varios archivos multimedia ya no existen en la caché local.","Archivo no encontrado",MessageBoxButton.OK,MessageBoxImage.Information);return; }
        // Forced on for the test so a disabled alert can still be previewed.
        snapshot.AlertEnabled=true;TestRequested?.Invoke(this,snapshot);
    }

    private void CopyUrlButton_Click(object sender,RoutedEventArgs e)
    {
        var value=_publicChannelUrl?.Invoke(SelectedChannel());
        if(!string.IsNullOrWhiteSpace(value)){Clipboard.SetText(value);SaveFeedback.Show(this, "Enlace copiado");}
        else MessageBox.Show(this,"Primero activa los enlaces para LIVE Studio desde el menú Alertas.","Enlaces no activos",MessageBoxButton.OK,MessageBoxImage.Information);
    }
    private void AlertChannelComboBox_SelectionChanged(object sender,SelectionChangedEventArgs e)
    { if(UrlTextBox is not null)UpdateUrl(); }
    private void SelectMediaButton_Click(object sender,RoutedEventArgs e)
    {
        // The limit is checked before the picker opens, so a full list never shows the dialog.
        if(_maximumMedia is int maximumMedia&&_mediaOptions.Count>=maximumMedia)
        { MessageBox.Show(this,$"El acceso limitado permite hasta {maximumMedia} recursos multimedia por alerta. Los recursos existentes no se eliminarán.","Límite de recursos",MessageBoxButton.OK,MessageBoxImage.Information);return; }
        var dialog=new CloudMediaPickerWindow(_library,_cache,["image","video"],_challenge?"Imágenes o videos del reto":_general?"Imágenes o videos de la alerta general":"Imágenes o videos de la alerta de asignación",true){Owner=this};
        if(dialog.ShowDialog()!=true||dialog.SelectedLocalPaths.Count==0)return;
        var addedCount=0;
        // Assets are matched to paths by index. The loop stops at the limit. A path already in the
        // list is merged, not added, so it does not count. Example: with a limit of 3 and 2 items
        // held, picking 2 new files adds one, breaks out of the loop, and shows the message.
        for(var index=0;index<dialog.SelectedLocalPaths.Count;index++)
        {
            if(_maximumMedia is int currentLimit&&_mediaOptions.Count>=currentLimit)break;
            var asset=index<dialog.SelectedAssets.Count?dialog.SelectedAssets[index]:null;
            var before=_mediaOptions.Count;
            AddMediaOption(dialog.SelectedLocalPaths[index],asset is null?null:CloudMediaReference.FromAsset(asset),asset);
            if(_mediaOptions.Count>before)addedCount++;
        }
        RefreshMediaList();
        // The message appears whenever fewer items were added than picked, including when the only
        // reason was duplicates.
        if(_maximumMedia is int finalLimit&&addedCount<dialog.SelectedLocalPaths.Count)
            MessageBox.Show(this,$"Se añadieron los recursos disponibles hasta el límite de {finalLimit}.","Límite de recursos",MessageBoxButton.OK,MessageBoxImage.Information);
    }

    private void ClearMediaButton_Click(object sender,RoutedEventArgs e)
    { _mediaOptions.Clear();RefreshMediaList(); }

    private void RemoveMediaButton_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button { Tag: AlertMediaOptionItem option })return;
        _mediaOptions.Remove(option);RefreshMediaList();
    }
    /// <summary>
    /// Validates the same way as Test, then writes the values field by field into the caller's
    /// item. On a missing file it returns before anything is changed.
    /// </summary>
    private void SaveButton_Click(object sender,RoutedEventArgs e)
    {
        var candidate=Snapshot();
        if(candidate.AlertMediaPaths.Any(path=>!File.Exists(path)))
        { MessageBox.Show(this,"Uno o varios archivos multimedia ya no existen en la caché local.","Archivo no encontrado",MessageBoxButton.OK,MessageBoxImage.Information);return; }
        _source.AlertEnabled=candidate.AlertEnabled;_source.AlertDurationMs=candidate.AlertDurationMs;
        if(_challenge)_source.ChallengeTitle=candidate.ChallengeTitle;
        else if(_general)_source.GeneralAlertChannel=candidate.GeneralAlertChannel;else _source.GameAlertChannel=candidate.GameAlertChannel;
        _source.SetAlertMedia(candidate.AlertMediaPaths,candidate.AlertMediaReferences);
        _source.AlertShowAvatar=true;
        _source.AlertPosition=candidate.AlertPosition;_source.AlertSize=candidate.AlertSize;
        _source.AlertEnterAnimation=candidate.AlertEnterAnimation;
        _source.AlertExitAnimation=candidate.AlertExitAnimation;
        SaveFeedback.Show(this, _challenge ? "Reto guardado" : "Alerta guardada");
        DialogResult=true;
    }
    /// <summary>
    /// Reads the ComboBoxItem Tag, or the fallback if no item is selected or it has no Tag.
    /// </summary>
    private static string SelectedTag(ComboBox comboBox,string fallback)=>(comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString()??fallback;

    /// <summary>
    /// Blank paths are ignored. A path already present, compared without case, keeps its entry and
    /// only takes the new reference when one is given. A preview is loaded only when no thumbnail
    /// came with the asset.
    /// </summary>
    private void AddMediaOption(string path,CloudMediaReference? reference,CloudAssetItem? asset)
    {
        if(string.IsNullOrWhiteSpace(path))return;
        var existing=_mediaOptions.FirstOrDefault(option=>string.Equals(option.Path,path,StringComparison.OrdinalIgnoreCase));
        if(existing is not null){ if(reference is not null)existing.Reference=reference;return; }
        var option=new AlertMediaOptionItem(path,reference,asset?.DisplayName??reference?.DisplayName,asset?.ThumbnailSource);
        _mediaOptions.Add(option);
        if(option.PreviewSource is null)_=LoadPreviewAsync(option);
    }

    private async Task LoadPreviewAsync(AlertMediaOptionItem option)
    {
        // Without a cloud reference, the preview is built from the local file alone. Otherwise it
        // is built from the file together with the reference's asset data.
        var source=option.Reference is null?await CloudThumbnailService.Shared.CreateLocalPreviewAsync(option.Path,_previewCts.Token):await CloudThumbnailService.Shared.CreateFromLocalFileAsync(option.Reference.ToAsset(),option.Path,_previewCts.Token);
        if(!_previewCts.IsCancellationRequested)option.PreviewSource=source;
    }

    /// <summary>
    /// Must be called after every change to the media list, because the empty text, the clear
    /// button and the count text are not bound to it.
    /// </summary>
    private void RefreshMediaList()
    {
        var hasMedia=_mediaOptions.Count>0;
        EmptyMediaText.Visibility=hasMedia?Visibility.Collapsed:Visibility.Visible;
        MediaOptionsListBox.Visibility=hasMedia?Visibility.Visible:Visibility.Collapsed;
        ClearMediaButton.IsEnabled=hasMedia;
        SelectedMediaCountText.Text=_mediaOptions.Count switch { 0=>"No hay recursos seleccionados.",1=>"1 recurso seleccionado.",_=>$"{_mediaOptions.Count} recursos; se elegirá uno al azar en cada evento." };
    }

    /// <summary>
    /// Falls back to the first item when no Tag matches, so the combo must contain at least one
    /// item.
    /// </summary>
    private static void SelectByTag(ComboBox comboBox,string value)=>comboBox.SelectedItem=comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item=>string.Equals(item.Tag?.ToString(),value,StringComparison.OrdinalIgnoreCase))??comboBox.Items[0];
    private void CancelButton_Click(object sender,RoutedEventArgs e)=>DialogResult=false;
}
