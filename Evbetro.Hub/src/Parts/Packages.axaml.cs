/*
 * A user control with a styled Title string and an Items sequence that markup can set, bind or
 * style.
 */
using Avalonia.Controls;
using Avalonia;

namespace Evbetro.Hub.Parts;

public partial class Packages : UserControl
{
    public Packages()
    {
        // Loads the control's companion XAML markup.
        this.InitializeComponent();
    }


    /// <summary>
    /// Registering as a styled property lets bindings and styles supply the value.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
       AvaloniaProperty.Register<Packages, string>(nameof(Title));

    public string Title
    {
        get { return GetValue(TitleProperty); }
        set { SetValue(TitleProperty, value); }
    }

    /// <summary>
    /// Items accepts any non-generic sequence and is null until assigned.
    /// </summary>
    public static readonly StyledProperty<System.Collections.IEnumerable> ItemsProperty =
       AvaloniaProperty.Register<Packages, System.Collections.IEnumerable>(nameof(Items));

    public System.Collections.IEnumerable Items
    {
        get { return GetValue(ItemsProperty); }
        set { SetValue(ItemsProperty, value); }
    }
}
