/*
 * A downloadable module that is both a LiteDB document and an Avalonia view model. Catalogue
 * fields are stored. The download, install, update and uninstall button state is marked BsonIgnore
 * and lives only in memory. Change notices go out two ways: some setters use ReactiveUI's
 * RaiseAndSetIfChanged, which notifies only when the value differs. The rest assign and call
 * OnPropertyChanged every time, which fires both this class's own PropertyChanged event and
 * ReactiveUI's notification. Commands are attached from outside as ICommand properties.
 */
using System.ComponentModel;
using Avalonia.Media.Imaging;
using LiteDB;
using ReactiveUI;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class Module : ReactiveObject
{
    /// <summary>
    /// The button starts as an enabled "Download" until a caller sets another state.
    /// </summary>
    private string _buttonText = "Download";
    private bool _isButtonEnabled = true;
    private string _primaryButtonText;
    private double _progress;
    private bool _isProgressVisible;
    private string _primaryButtonBackground;
    private bool _isUninstallVisible;
    private bool _isDownloadVisible;
    private bool _isInstallVisible;
    private bool _isUpdateVisible;
    
    public ObjectId id { get; set; }
    public string ModuleID { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Overview { get; set; }
    public string BuildName { get; set; }
    public string URL { get; set; }
    public string ImageURL { get; set; }
    public string Version { get; set; }
    public string SpaceRequired { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime LastUpdate { get; set; }
    public DateTime CreatedOn { get; set; }
    public string CreatedBy { get; set; }
    public DateTime UpdatedOn { get; set; }
    public string UpdatedBy { get; set; }
    public DateTime ExpiryDate { get; set; }
    public string ModuleExeName { get; set; }
    public List<Practical> Practicals { get; set; }
    
    // Flag to indicate if module has latest version
    public bool IsLatestVersion { get; set; }
    
    /// <summary>
    /// Lacks BsonIgnore, so unlike the other button fields this text is stored with the document;
    /// setting it always notifies, even with the same text.
    /// </summary>
    public string PrimaryButtonText
    {
        get => _primaryButtonText;
        set
        {
            _primaryButtonText = value;
            OnPropertyChanged(nameof(PrimaryButtonText)); 
        }
    }

    [BsonIgnore]
    public double Progress
    {
        get => _progress;
        // Writes the field and notifies only on a real change, so setting 0.5 twice raises one
        // notice.
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    [BsonIgnore]
    public bool IsProgressVisible
    {
        get => _isProgressVisible;
        set => this.RaiseAndSetIfChanged(ref _isProgressVisible, value);
    }

    [BsonIgnore]
    public string PrimaryButtonBackground
    {
        get => _primaryButtonBackground;
        set
        {
            _primaryButtonBackground = value;
            OnPropertyChanged(nameof(PrimaryButtonBackground));
        }
    }

    [BsonIgnore]
    public bool IsUninstallVisible
    {
        get => _isUninstallVisible;
        set
        {
            _isUninstallVisible = value;
            OnPropertyChanged(nameof(IsUninstallVisible));
        }
    }

    [BsonIgnore]
    public bool IsDownloadVisible
    {
        get => _isDownloadVisible;
        set
        {
            _isDownloadVisible = value;
            OnPropertyChanged(nameof(IsDownloadVisible));
        }
    }

    [BsonIgnore]
    public bool IsInstallVisible
    {
        get => _isInstallVisible;
        set
        {
            _isInstallVisible = value;
            OnPropertyChanged(nameof(IsInstallVisible));
        }
    }

    [BsonIgnore]
    public bool IsUpdateVisible
    {
        get => _isUpdateVisible;
        set
        {
            _isUpdateVisible = value;
            OnPropertyChanged(nameof(IsUpdateVisible));
        }
    }

    [BsonIgnore]
    public string ButtonText
    {
        get => _buttonText;
        set => this.RaiseAndSetIfChanged(ref _buttonText, value);
    }

    [BsonIgnore]
    public bool IsButtonEnabled
    {
        get => _isButtonEnabled;
        set => this.RaiseAndSetIfChanged(ref _isButtonEnabled, value);
    }

    public System.Windows.Input.ICommand PrimaryButtonCommand { get; set; }
    
    public System.Windows.Input.ICommand UninstallCommand { get; set; }
    /// <summary>
    /// Hides the base class's change event; OnPropertyChanged raises both this event and the base
    /// notification.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Raises the plain event first, then the ReactiveUI notice, so listeners on either path see
    /// the change; both fire even when the value is unchanged.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        this.RaisePropertyChanged(propertyName);
    }
    
    /// <summary>
    /// Decoded image held in memory only; BsonIgnore keeps the bitmap out of the stored document.
    /// </summary>
    [BsonIgnore]
    public Bitmap ImageBitmap { get; set; }
    
    /// <summary>
    /// These settable properties hide ReactiveObject's members of the same name when reached
    /// through Module, and they are kept out of storage.
    /// </summary>
    [BsonIgnore]
    public IObservable<IReactivePropertyChangedEventArgs<IReactiveObject>> Changing { get; set; }

    [BsonIgnore]
    public IObservable<IReactivePropertyChangedEventArgs<IReactiveObject>> Changed { get; set; }

    [BsonIgnore]
    public IObservable<Exception> ThrownExceptions { get; set; }
    
}
