/*
 * A window that takes its install view model from the caller and assigns it as DataContext before
 * the XAML is loaded.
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
      DataContext = autoCADInstallViewModel;
      InitializeComponent();
    }
  }
}
