namespace Evbetro.Hub.Models;

/// <summary>
/// The shape OnboardWizardWindow.axaml binds to: the window title and one network adapter row.
/// </summary>
public class OnboardWindowDataContext
{
    public string Title { get; set; } = "";
    public bool IsSelected { get; set; }
    public string Display { get; set; } = "";
}
