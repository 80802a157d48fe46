/*
 * Code-behind that puts the view model's WinForms preview control into GSPreviewHost whenever a
 * PreviewViewModel becomes the DataContext, and on the host's Loaded event marks that view model
 * loaded and redraws it.
 */
using System.Windows;
using System.Windows.Controls;
using BelviLix.Plugins.ViewModels;

namespace BelviLix.Plugins.AutoCAD.UI.Views
{
    /// <summary>
    /// Interaction logic for PreviewView.xaml
    /// </summary>
    public partial class PreviewView : UserControl
    {
        public PreviewView()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Set GraphicsPreviewControl to WinForms host
            PreviewViewModel previewViewModel = this.DataContext as PreviewViewModel;
            if (previewViewModel != null)
            {
                GSPreviewHost.Child = previewViewModel.GraphicsPreviewControl;
            }
        }

        private void GSPreviewHost_Loaded(object sender, RoutedEventArgs e)
        {
            PreviewViewModel previewViewModel = this.DataContext as PreviewViewModel;
            if (previewViewModel != null)
            {
                previewViewModel.PreviewViewLoaded = true;
                // Ahu changes made before this point were stored without drawing, because the
                // setter skips UpdatePreview until PreviewViewLoaded is true.
                previewViewModel.UpdatePreview();
            }
        }
    }
}
