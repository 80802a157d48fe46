/*
 * WPF dialog whose view model is set before InitializeComponent so bindings see it on load; OK
 * sets DialogResult to true, which closes the dialog.
 */
using BelviLix.Plugins.ViewModels;
using System.Windows;

namespace BelviLix.Plugins.UI
{
    /// <summary>
    /// Interaction logic for AutoCADInstallView.xaml
    /// </summary>
    public partial class AutoCADInstallView : Window
    {
        public AutoCADInstallView(AutoCADInstallViewModel autoCADInstallViewModel)
        {
            this.DataContext = autoCADInstallViewModel;
            this.InitializeComponent();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
