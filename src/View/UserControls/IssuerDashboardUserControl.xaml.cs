using System.Windows;
using System.Windows.Controls;
using taxpayer_terminal.Models;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for IssuerDashboardUserControl.xaml
    /// </summary>
    public partial class IssuerDashboardUserControl : UserControl
    {
        /// <summary>
        /// Default constructor required for XAML initialization.
        /// </summary>
        public IssuerDashboardUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor that accepts the logged-in user and initializes the ViewModel.
        /// </summary>
        /// <param name="currentUser">The LoginResponse containing authentication details.</param>
        public IssuerDashboardUserControl(LoginResponse currentUser) : this()
        {
            // When currentUser is null no DataContext is set here, so the bindings stay empty
            // unless it is inherited from a parent.
            if (currentUser != null)
            {
                DataContext = new IssuerDashboardViewModel(currentUser);
            }
        }
    }
}
