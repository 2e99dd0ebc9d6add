#pragma warning disable 1591

namespace Evbetro.Hub.Parts {
    using Avalonia;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Styling;
    
    
    /// <summary>
    /// AccessControl
    /// </summary>
    public partial class AccessControl : Avalonia.Controls.UserControl
    {
        internal FilterOptions FilterOptions;
        internal Avalonia.Controls.Primitives.Popup AssignControlPopup;
        internal Avalonia.Controls.Grid GridDimmedBack;
        internal Avalonia.Controls.Grid GridPopupContent;
        internal AssignUserAccess AssignAccess;
        internal Avalonia.Controls.Primitives.Popup UserDataPopup;
        internal Avalonia.Controls.Grid GridPopupViewAccess;
        internal ViewPracticalAccess viewPracticalAccess;
        internal Avalonia.Controls.Primitives.Popup DeletePopup;
        internal Avalonia.Controls.Primitives.Popup DisablePopup;

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            Avalonia.Controls.INameScope nameScope = Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            FilterOptions = nameScope?.Find<FilterOptions>("FilterOptions");
            AssignControlPopup = nameScope?.Find<Avalonia.Controls.Primitives.Popup>("AssignControlPopup");
            GridDimmedBack = nameScope?.Find<Avalonia.Controls.Grid>("GridDimmedBack");
            GridPopupContent = nameScope?.Find<Avalonia.Controls.Grid>("GridPopupContent");
            AssignAccess = nameScope?.Find<AssignUserAccess>("AssignAccess");
            UserDataPopup = nameScope?.Find<Avalonia.Controls.Primitives.Popup>("UserDataPopup");
            GridPopupViewAccess = nameScope?.Find<Avalonia.Controls.Grid>("GridPopupViewAccess");
            viewPracticalAccess = nameScope?.Find<ViewPracticalAccess>("viewPracticalAccess");
            DeletePopup = nameScope?.Find<Avalonia.Controls.Primitives.Popup>("DeletePopup");
            DisablePopup = nameScope?.Find<Avalonia.Controls.Primitives.Popup>("DisablePopup");
        }
    }
}

#pragma warning restore 1591
