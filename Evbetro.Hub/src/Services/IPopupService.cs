/*
 * Shows or closes a UserControl popup, bound to a window through Initialize.
 */
using Avalonia.Controls;

namespace Evbetro.Hub.Services;

public interface IPopupService
{
    void ShowPopup(UserControl content, string title = "");
    void ClosePopup();
    void Initialize(Window mainWindow);
}
