/*
 * Avalonia user control that loads its markup, then binds to a new AccountViewModel.
 */
using Avalonia.Controls;
using Evbetro.Hub.ViewModels;

namespace Evbetro.Hub.Parts;

public partial class Account : UserControl
{
    public Account()
    {
        this.InitializeComponent();
        this.DataContext = new AccountViewModel();
    }
}
