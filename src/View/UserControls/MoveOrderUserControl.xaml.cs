/*
 * A user control whose only working logic filters typed input so that a text box accepts just
 * digits and dots.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using taxpayer_terminal.Helpers.taxpayer_terminal.Helpers;
using taxpayer_terminal.Models;
using taxpayer_terminal.ViewModels;

namespace taxpayer_terminal.View.UserControls
{
    /// <summary>
    /// Interaction logic for MoveOrderUserControl.xaml
    /// </summary>
    public partial class MoveOrderUserControl : UserControl
    {
        public MoveOrderUserControl()
        {
            InitializeComponent();
        }


        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9.]+");
            // Setting Handled cancels the keystroke when any character falls outside 0-9 and '.';
            // typing "a" is rejected while "5" or "." passes. Only the newly typed text is
            // checked, not the whole box.
            e.Handled = regex.IsMatch(e.Text);
        }
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
           
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
