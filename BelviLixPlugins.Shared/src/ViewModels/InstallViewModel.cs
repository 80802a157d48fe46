using System;
using System.Collections.Generic;

using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using Welvidor.WPFAPI.ViewModels;

namespace BelviLix.Plugins.ViewModels
{
    /// <summary>
    /// Content of the install dialog: the units of a project and, when asked, their components as
    /// one flat list, the shown entry, and the drawing's systems.
    /// </summary>
    public class InstallViewModel : VMBase
    {
        private readonly CustomerData customerData;
        private PluginAhu currentAhuOrComponent = null;

        public InstallViewModel(PluginPlatform platform, CustomerData customerData, List<BelviLixProjectSystem> projectSystems, AhuProject project, InstallViewMode mode, bool validateSystems, bool includeComponents)
        {
            Mode = mode;
            this.customerData = customerData;
            ProjectSystems = projectSystems ?? new List<BelviLixProjectSystem>();
            ValidateSystems = validateSystems;
            AhusAndComponentsVM = new List<InstallPluginAhuViewModel>();

            if (project == null)
            {
                return;
            }

            foreach (var ahu in project.Ahus)
            {
                AddEntry(ahu, customerData, mode);
                if (includeComponents)
                {
                    foreach (var component in ahu.Childs)
                    {
                        AddEntry(component, customerData, mode);
                    }
                }
            }

            // The field is set directly: a derived class hides the property and is not built yet.
            if (project.Ahus.Count > 0)
            {
                currentAhuOrComponent = project.Ahus[0];
            }
        }

        public InstallViewMode Mode { get; }

        public bool IsUpdateMode
        {
            get { return Mode == InstallViewMode.UpdateMode; }
        }

        /// <summary>
        /// The drawing's ductwork and heating systems.
        /// </summary>
        public List<BelviLixProjectSystem> ProjectSystems { get; }

        /// <summary>
        /// Whether connections are checked against ProjectSystems.
        /// </summary>
        public bool ValidateSystems { get; }

        public List<InstallPluginAhuViewModel> AhusAndComponentsVM { get; }

        public PluginAhu CurrentAhuOrComponent
        {
            get { return currentAhuOrComponent; }
            set
            {
                if (currentAhuOrComponent != value)
                {
                    currentAhuOrComponent = value;
                    OnPropertyChanged("CurrentAhuOrComponent");
                    OnPropertyChanged("Warnings");
                }
            }
        }

        /// <summary>
        /// The warnings of the shown entry, one a line.
        /// </summary>
        public string Warnings
        {
            get { return currentAhuOrComponent == null ? string.Empty : string.Join(Environment.NewLine, currentAhuOrComponent.Validate(customerData, ValidateSystems)); }
        }

        private void AddEntry(PluginAhu ahu, CustomerData customerData, InstallViewMode mode)
        {
            if (ahu.CustomerData == null)
            {
                ahu.CustomerData = customerData;
            }

            // A new project is inserted as a whole unless the user unticks an entry; update and
            // view start with nothing to insert.
            if (mode == InstallViewMode.InsertMode)
            {
                ahu.Selected = true;
            }

            AhusAndComponentsVM.Add(new InstallPluginAhuViewModel(ahu, mode));
        }
    }
}
