using System.Collections.Generic;

using BelviLix.Plugins.Models.AHU;
using Welvidor.WPFAPI.ViewModels;

namespace BelviLix.Plugins.ViewModels
{
    /// <summary>
    /// One unit or component in the install dialog. Selected and UpdateAction are kept on the
    /// wrapped unit, where the install step reads them.
    /// </summary>
    public class InstallPluginAhuViewModel : VMBase
    {
        public InstallPluginAhuViewModel(PluginAhu ahu, InstallViewMode mode)
        {
            Ahu = ahu;
            UpdateActionChoices = new List<UpdateActions>();

            // Only an update lets the user choose what happens to each drawn unit or component.
            if (mode == InstallViewMode.UpdateMode)
            {
                UpdateActionChoices.Add(UpdateActions.None);
                if (!ahu.IsComponent)
                {
                    UpdateActionChoices.Add(UpdateActions.UpdateToExisting);
                    UpdateActionChoices.Add(UpdateActions.Replace);
                }
                UpdateActionChoices.Add(UpdateActions.Remove);
            }
        }

        public PluginAhu Ahu { get; }

        public bool Selected
        {
            get { return Ahu.Selected; }
            set
            {
                if (Ahu.Selected != value)
                {
                    Ahu.Selected = value;
                    OnPropertyChanged("Selected");
                }
            }
        }

        public UpdateActions UpdateAction
        {
            get { return Ahu.UpdateAction; }
            set
            {
                if (Ahu.UpdateAction != value)
                {
                    Ahu.UpdateAction = value;
                    OnPropertyChanged("UpdateAction");
                }
            }
        }

        /// <summary>
        /// The actions offered for this entry; empty unless the dialog is an update.
        /// </summary>
        public List<UpdateActions> UpdateActionChoices { get; }
    }
}
