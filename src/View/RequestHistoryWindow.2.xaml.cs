/*
 * Window that shows the supplied request-history list in a grid and closes on its button.
 */
using System.Collections.Generic;
using System.Windows;
using taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.Services;

namespace taxpayer_terminal.View
{
    public partial class RequestHistoryWindow : Window
    {
        public RequestHistoryWindow(List<RequestHistory> history)
        {
            InitializeComponent();
            // The list is bound as passed in.
            HistoryGrid.ItemsSource = history;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
