using System.Collections.Generic;
using System.Windows;
using taxpayer_terminal.Models;

namespace taxpayer_terminal.View
{
    /// <summary>
    /// Interaction logic for RequestHistoryWindow.xaml
    /// </summary>
    public partial class RequestHistoryWindow : Window
    {
        /// <summary>
        /// The list is bound as given. Items added to it later do not show, because List raises no
        /// change notifications.
        /// </summary>
        public RequestHistoryWindow(List<RequestHistory> history)
        {
            InitializeComponent();

            // Bind the data passed in
            HistoryGrid.ItemsSource = history;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
