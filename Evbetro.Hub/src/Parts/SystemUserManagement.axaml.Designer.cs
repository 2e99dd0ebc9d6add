using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
namespace Evbetro.Hub.Parts
{
    /// <summary>
    /// SystemUserManagement
    /// </summary>
    public partial class SystemUserManagement : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Each field is null until InitializeComponent runs, and stays null if the loaded markup
        /// has no element with the matching x:Name, so renaming an element in the .axaml silently
        /// leaves its field null.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Grid? FilterOptionsRow;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Evbetro.Hub.Parts.FilterOptions? FilterOptions;
        
        /// <summary>
        /// This popup and the other four below are opened and closed only by setting IsOpen from
        /// the code-behind; with light dismiss enabled, a click outside also closes them.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Primitives.Popup? AddUserPopup;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Grid? GridAddUser;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Evbetro.Hub.Parts.AddUser? AddUserControl;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Primitives.Popup? BulkUploadPopup;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Grid? GridBulkUpload;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Evbetro.Hub.Parts.BulkUpload? UserBulkUpload;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Primitives.Popup? ViewUserDetailsPopUp;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Grid? GridViewUserDetails;
        
        /// <summary>
        /// The lower-case name mirrors the x:Name in the markup exactly; Find matches names
        /// case-sensitively, so the field and the markup name must change together.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Evbetro.Hub.Parts.ViewSystemUserDetails? viewSystemUserDetails;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Primitives.Popup? DeletePopup;
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        internal Avalonia.Controls.Primitives.Popup? DisablePopup;
    }
}
namespace Evbetro.Hub.Parts
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator", "11.2.3.0")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Style", "IDE1006:Naming rule violation", 
        Justification="Generated.")]
    public partial class SystemUserManagement : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Passing false skips loading the markup, so name lookup finds nothing and every field
        /// stays null; callers in this class pass true.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            global::Avalonia.Controls.INameScope nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            FilterOptionsRow = nameScope?.Find<global::Avalonia.Controls.Grid>("FilterOptionsRow");
            FilterOptions = nameScope?.Find<global::Evbetro.Hub.Parts.FilterOptions>("FilterOptions");
            AddUserPopup = nameScope?.Find<global::Avalonia.Controls.Primitives.Popup>("AddUserPopup");
            GridAddUser = nameScope?.Find<global::Avalonia.Controls.Grid>("GridAddUser");
            AddUserControl = nameScope?.Find<global::Evbetro.Hub.Parts.AddUser>("AddUserControl");
            BulkUploadPopup = nameScope?.Find<global::Avalonia.Controls.Primitives.Popup>("BulkUploadPopup");
            GridBulkUpload = nameScope?.Find<global::Avalonia.Controls.Grid>("GridBulkUpload");
            UserBulkUpload = nameScope?.Find<global::Evbetro.Hub.Parts.BulkUpload>("UserBulkUpload");
            ViewUserDetailsPopUp = nameScope?.Find<global::Avalonia.Controls.Primitives.Popup>("ViewUserDetailsPopUp");
            GridViewUserDetails = nameScope?.Find<global::Avalonia.Controls.Grid>("GridViewUserDetails");
            viewSystemUserDetails = nameScope?.Find<global::Evbetro.Hub.Parts.ViewSystemUserDetails>("viewSystemUserDetails");
            DeletePopup = nameScope?.Find<global::Avalonia.Controls.Primitives.Popup>("DeletePopup");
            DisablePopup = nameScope?.Find<global::Avalonia.Controls.Primitives.Popup>("DisablePopup");
        }
    }
}
