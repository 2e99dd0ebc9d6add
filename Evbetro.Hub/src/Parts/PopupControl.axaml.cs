/*
 * Avalonia control that loads its markup, then binds its own new view model.
 */
using Avalonia.Controls;
using Evbetro.Hub.ViewModels;

namespace Evbetro.Hub.Parts;

public partial class PopupControl : UserControl
{
	public PopupControl()
	{
		InitializeComponent();
		// Each control instance creates a separate view model; none is shared.
		DataContext = new PopupControlViewModel();
	}
}
