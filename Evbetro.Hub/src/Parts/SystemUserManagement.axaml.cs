/*
 * Code-behind for a user-management control that opens and closes popups for adding, editing, bulk
 * uploading, viewing, deleting and disabling users. The constructor loads the markup and links the
 * CloseRequested event of each embedded form to closing its popup. The view and edit handlers take
 * the User from the clicked button's DataContext and pass it to a form before opening its popup.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class SystemUserManagement : UserControl
    {
        public SystemUserManagement()
        {
            // This call must run first, because it fills the named fields used below; each grid's
            // first child must be the matching form type, or the cast throws.
            InitializeComponent(true);
            ((AddUser)GridAddUser.Children[0]).CloseRequested += (s, e) =>
            {
                AddUserPopup.IsOpen = false;
            };
            ((BulkUpload)GridBulkUpload.Children[0]).CloseRequested += (s, e) =>
            {
                BulkUploadPopup.IsOpen = false;
            };
            ((ViewSystemUserDetails)GridViewUserDetails.Children[0]).CloseRequested += (s, e) =>
            {
                ViewUserDetailsPopUp.IsOpen = false;
            };
        }

        private void Filter_Tapped(object sender, TappedEventArgs e)
        {
            // The row and the filter panel toggle together, while the user-type combo is set
            // visible on every tap.
            FilterOptionsRow.IsVisible = !FilterOptionsRow.IsVisible;
            this.FilterOptions.UserTypeCombo.IsVisible = true;
            this.FilterOptions.IsVisible = !this.FilterOptions.IsVisible;
        }

        private void OnAddUserClick(object sender, RoutedEventArgs e)
        {
            AddUserPopup.IsOpen = true;
            AddUserControl.txtFullName.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            // The same form serves both add and edit, so the title is reset each time it opens.
            AddUserControl.Title = "Add System User";
        }

        private void BulkUpload_Click(object sender, RoutedEventArgs e)
        {
            BulkUploadPopup.IsOpen = true;
        }

        private void OnViewUserDataClick(object sender, RoutedEventArgs e)
        {
            // The button's DataContext must be the row's User; any other type throws
            // InvalidCastException.
            User user = (User)((Button)sender).DataContext;
            viewSystemUserDetails.User = user;
            ViewUserDetailsPopUp.IsOpen = true;
        }

        private void OnEditUserClick(object sender, RoutedEventArgs e)
        {
            User user = (User)((Button)sender).DataContext;
            AddUserControl.User = user;
            AddUserControl.Title = "Update System User";
            // Only the first-name part goes into the full-name box, and the department box takes
            // the Batch value.
            AddUserControl.txtFullName.Text = user.FullName.FirstName;
            AddUserControl.txtTitle.Text = user.Title;
            AddUserControl.txtEmail.Text = user.Email;
            // With a null or empty contact list, the box is set to null.
            AddUserControl.txtContactNo.Text = user.Contacts?.FirstOrDefault()?.Number;
            AddUserControl.txtBranch.Text = user.Branch;
            AddUserControl.txtDepartment.Text = user.Batch;
            AddUserControl.txtSemester.Text = user.Semester;
            AddUserControl.txtUsername.Text = user.UserName;
            AddUserControl.txtPassword.Text = user.Password;
            AddUserPopup.IsOpen = true;
        }

        private void DeleteCancel_Click(object sender, RoutedEventArgs e)
        {
            DeletePopup.IsOpen = false;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DeletePopup.IsOpen = false;
        }

        private void DisableCancel_Click(object sender, RoutedEventArgs e)
        {
            DisablePopup.IsOpen = false;
        }

        private void Disable_Click(object sender, RoutedEventArgs e)
        {
            DisablePopup.IsOpen = false;
        }

        /// <summary>
        /// This only opens the confirmation; Delete_Click and DeleteCancel_Click close it.
        /// </summary>
        private void OnDeleteUserDataClick(object sender, RoutedEventArgs e)
        {
            DeletePopup.IsOpen = true;
        }

        private void OnDisableUserDataClick(object sender, RoutedEventArgs e)
        {
            DisablePopup.IsOpen = true;
        }
    }
}
