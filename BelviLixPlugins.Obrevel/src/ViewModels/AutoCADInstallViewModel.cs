/*
 * AutoCAD flavour of the install view model: it owns a PreviewViewModel and keeps its Ahu in step
 * with the current unit by hiding the base CurrentAhuOrComponent property. Dispose reports a
 * failure of the preview's disposal as false.
 */
using System.Collections.Generic;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using System;

namespace BelviLix.Plugins.ViewModels
{
    public class AutoCADInstallViewModel : InstallViewModel
    {
        public AutoCADInstallViewModel(CustomerData customerData, List<BelviLixProjectSystem> belviLixProjectSystem, AhuProject project, InstallViewMode mode, bool validateSystems = true)
            : base(PluginPlatform.AutoCAD, customerData, belviLixProjectSystem, project, mode, validateSystems, true)
        {            
            PreviewViewModel = new PreviewViewModel();
            // Reading the base value and writing it back through this property pushes the initial
            // unit into the new preview.
            CurrentAhuOrComponent = base.CurrentAhuOrComponent;
        }

        /// <summary>
        /// This hides rather than overrides the base member, so assignments through a base-typed
        /// reference skip the preview update.
        /// </summary>
        public new PluginAhu CurrentAhuOrComponent
        {
            get { return base.CurrentAhuOrComponent; }
            set 
            { 
                base.CurrentAhuOrComponent = value;
                PreviewViewModel.Ahu = value;
            }
        }
        public PreviewViewModel PreviewViewModel { get; set; }

        /// <summary>
        /// Clear temporary plugin specific resources
        /// </summary>
        public bool Dispose()
        {
            // Disposable objects in viewmodel
            try
            {
                if (PreviewViewModel != null)
                {
                    PreviewViewModel.Dispose();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
