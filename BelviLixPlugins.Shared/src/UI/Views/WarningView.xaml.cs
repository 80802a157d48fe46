using System.Windows;

namespace BelviLix.Plugins.UI.Views
{
    /// <summary>
    /// Shows the text given as DataContext. Continue closes with true; Cancel, Esc or the close
    /// button with false.
    /// </summary>
    public partial class WarningView : Window
    {
        public WarningView()
        {
            InitializeComponent();
        }

        private void ContinueButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
