/*
 * Hosts the dashboard and picks its view model from the user's role: seller_admin gets
 * DashboardViewModel, and any other role gets IssuerDashboardViewModel.
 */
using System.Windows.Controls;
using taxpayer_terminal.Models;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View.UserControls
{
    public partial class DashboardUserControl : UserControl
    {
        public DashboardUserControl()
        {
            InitializeComponent();
        }

        public DashboardUserControl(LoginResponse currentUser) : this()
        {
            // With a null user, no DataContext is set here.
            if (currentUser != null)
            {
                // The role is trimmed and lower-cased, so " Seller_Admin " also matches; a missing
                // role_name becomes empty and falls to the issuer dashboard.
                string roleDescription = currentUser.role_name?.Trim().ToLower() ?? "";

                if (roleDescription == "seller_admin")
                {
                    this.DataContext = new DashboardViewModel(currentUser);
                }
                else
                {
                    this.DataContext = new IssuerDashboardViewModel(currentUser);
                }
            }
        }
    }
}
