using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Components.UI.Styles
{
    /// <summary>
    /// The dark button of the suite's windows: a standard button in dark grey with white text.
    /// </summary>
    public class OnyxButton : Button
    {
        public OnyxButton()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x3F, 0x3F, 0x3F));
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x5A));
            Foreground = Brushes.White;
            Padding = new Thickness(12, 4, 12, 4);
        }
    }
}
