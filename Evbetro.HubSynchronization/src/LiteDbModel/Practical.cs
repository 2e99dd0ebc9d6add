/*
 * A practical inside a module, stored in LiteDB, with button and progress state held in memory for
 * the UI. Button and progress setters notify through ReactiveUI's RaiseAndSetIfChanged. Progress
 * visibility is derived from the button text rather than stored.
 */
using System.ComponentModel;
using LiteDB;
using ReactiveUI;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class Practical : ReactiveObject
{
    private double _progress;
    private bool _isLaunchVisible;
    private bool _isUninstallVisible;
    private bool _isDownloadVisible;
    private bool _isInstallVisible;
    private bool _isUpdateVisible;
    
    public ObjectId id { get; set; }
    public string PracticalID { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public int Order { get; set; }
    public DateTime CreatedOn { get; set; }
    public string CreatedBy { get; set; }
    public DateTime UpdatedOn { get; set; }
    public string UpdatedBy { get; set; }
    public bool IsDeleted { get; set; }
    /// <summary>
    /// The owning module is held as a plain string here, not as a Module object.
    /// </summary>
    public string Module { get; set; }
    
    [BsonIgnore]
    public double Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    [BsonIgnore]
    public bool IsLaunchVisible
    {
        get => _isLaunchVisible;
        set => this.RaiseAndSetIfChanged(ref _isLaunchVisible, value);
    }

    [BsonIgnore]
    public bool IsUninstallVisible
    {
        get => _isUninstallVisible;
        set => this.RaiseAndSetIfChanged(ref _isUninstallVisible, value);
    }

    [BsonIgnore]
    public bool IsDownloadVisible
    {
        get => _isDownloadVisible;
        set => this.RaiseAndSetIfChanged(ref _isDownloadVisible, value);
    }

    [BsonIgnore]
    public bool IsInstallVisible
    {
        get => _isInstallVisible;
        set => this.RaiseAndSetIfChanged(ref _isInstallVisible, value);
    }

    [BsonIgnore]
    public bool IsUpdateVisible
    {
        get => _isUpdateVisible;
        set => this.RaiseAndSetIfChanged(ref _isUpdateVisible, value);
    }

    /// <summary>
    /// True only while ButtonText is exactly "Downloading..."; any other text, such as "Download",
    /// gives false. It has no setter, so ButtonText's setter raises its change.
    /// </summary>
    [BsonIgnore]
    public bool IsProgressVisible => ButtonText == "Downloading...";
    
    private bool _isButtonEnabled = true;
    [BsonIgnore]
    public bool IsButtonEnabled
    {
        get => _isButtonEnabled;
        set => this.RaiseAndSetIfChanged(ref _isButtonEnabled, value);
    }

    /// <summary>
    /// Starts at "Download", so IsProgressVisible begins false.
    /// </summary>
    private string _buttonText = "Download";
    [BsonIgnore]
    public string ButtonText
    {
        get => _buttonText;
        set
        {
            // Raises IsProgressVisible after the text change, and does so on every set, even when
            // the text was already the same.
            this.RaiseAndSetIfChanged(ref _buttonText, value);
            this.RaisePropertyChanged(nameof(IsProgressVisible));
        }
    }
    
    /// <summary>
    /// These settable properties hide ReactiveObject's members of the same name when reached
    /// through Practical, and they are kept out of storage.
    /// </summary>
    [BsonIgnore]
    public IObservable<IReactivePropertyChangedEventArgs<IReactiveObject>> Changing { get; set; }

    [BsonIgnore]
    public IObservable<IReactivePropertyChangedEventArgs<IReactiveObject>> Changed { get; set; }

    [BsonIgnore]
    public IObservable<Exception> ThrownExceptions { get; set; }
    
}
