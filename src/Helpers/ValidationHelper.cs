/*
 * Provides form-field checks and matching visual feedback. ValidationRules returns true or false
 * for a string: non-blank, exact length, or digits only. ValidationUIHandler marks a failing
 * control or Border in red with thickness 2, and ClearHighlight restores the normal look.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace taxpayer_terminal.Helpers
{
    public class ValidationRules
    {
        public bool ItemNotNull(string i)
        {
            bool isValid = true;

            if (string.IsNullOrWhiteSpace(i))
            {
                isValid = false;
            }

            return isValid;
        }

        public bool Itemlength(string i, int l) 
        {

            bool isValid = true;

            // Whitespace-only text fails even at the right length; for example "12345" with l = 5
            // passes, while "1234" fails.
            if(!string.IsNullOrWhiteSpace(i) && i.Length == l) 
            {

                isValid = true;
            
            }

            else
            {

                isValid = false;

            }

            return isValid;
        }


        public bool ItemContainNumber(string i)
        {
            bool isValid = true;

            if (!string.IsNullOrWhiteSpace(i) )
            {
                // char.IsDigit accepts any Unicode decimal digit, not just 0-9; "0712" passes, "07
                // 12" fails on the space.
                if (i.All(char.IsDigit))
                {
                    isValid = true;

                }
                else
                {
                    isValid = false;
                }
            }
            else
            {
                isValid = false;
            }
            return isValid;
        }
    }

    public static class ValidationUIHandler
    {
        public static void HighlightInvalid(Control control)
        {

            // A ComboBox gets a red background instead of a red border brush; both branches set
            // thickness 2.
            if (control is ComboBox)
            {
                control.Background = Brushes.Red;
                control.BorderThickness = new System.Windows.Thickness(2);
            }
            else
            {
                control.BorderBrush = Brushes.Red;
                control.BorderThickness = new System.Windows.Thickness(2);
            }
        }

        public static void HighlightInvalid(Border control)
        {
            control.BorderBrush = Brushes.Red;
            control.BorderThickness = new System.Windows.Thickness(2);
        }

        public static void ClearHighlight(Control control)
        {
            control.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#DDD");
            control.BorderThickness = new System.Windows.Thickness(1);

            // The ComboBox branch overrides the grey border with white and resets the background
            // that HighlightInvalid turned red.
            if (control is ComboBox)
            {
                control.BorderBrush = Brushes.White;
                control.BorderThickness = new System.Windows.Thickness(1);
                control.Background = Brushes.White;
            }
        }


        public static void ClearHighlight(Border control)
        {
            control.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#DDD");
            // Thickness 0 hides the border entirely, so the #DDD brush does not show until
            // HighlightInvalid sets thickness 2.
            control.BorderThickness = new System.Windows.Thickness(0);

        }
    }
}
