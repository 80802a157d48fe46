/*
 * Hosts the air handling unit plugin inside AutoCAD. It builds a ribbon tab with panels and
 * buttons from CustomerData.Commands and loads a partial menu file once. It also runs the insert,
 * import, validate, update and view commands against BelviLix ductwork data. Commands select or
 * create units through BelviLixMgr, put them in an AhuProject and pass that to an install dialog.
 * When the dialog is accepted, InstallProducts places the units and components, links units that
 * share an ID and saves them. Ribbon building re-arms itself through
 * ComponentManager.ItemInitialized and only acts once ComponentManager.Ribbon exists.
 */
using Autodesk.AutoCAD.Windows;
using BelviLix.Plugins.AutoCAD.BL;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.UI;
using BelviLix.Plugins.UI.Views;
using BelviLix.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using WAPI = Autodesk.AutoCAD.ApplicationServices.Application;
using wf = System.Windows.Forms;
using ACAD = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.IO;
using System.Windows;
using Autodesk.Windows;
using System.Windows.Media;
using ACADApp = Autodesk.AutoCAD.ApplicationServices.Application;


namespace BelviLix.Plugins.AutoCAD
{
    public class AutoCADAhuPluginApplication : AhuPluginApplication, Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Static, so it is shared by every instance in the process. Once the first ItemInitialized
        /// event has loaded the menu file, later events skip LoadCuix even though the lambda stays
        /// subscribed.
        /// </summary>
        private static bool cuixLoaded = false;

        // ==========================================================================================
        // - .ctor

        #region *** .ctor ***
        public AutoCADAhuPluginApplication(string pluginName, string loggingConfigurationFile)
            : base(pluginName, loggingConfigurationFile)
        {
        }
        #endregion

        // ==========================================================================================
        // - Public Methods

        #region *** Methods ***
       
        #region *** Public / Static ***
        public override void Initialize()
        {
            try
            {
                // The base setup runs first. Any exception from it or from the subscription is
                // shown to the user instead of propagating to AutoCAD.
                base.Initialize();

                ComponentManager.ItemInitialized += (s, e) => 
                {
                    if (!cuixLoaded)
                    {
                        // LoadCuix swallows its own errors, so the flag is set even when the menu
                        // file is missing or fails to load, and no retry happens.
                        LoadCuix();
                        cuixLoaded = true;
                    }
                };
            }
            catch (Exception ex)
            {
                ShowException(ex, PluginName);
            }
        }

        public void UpdateRibbon()
        {
            try
            {
                // Without a ribbon nothing is built. The finally block still subscribes
                // ComponentManagerItemInitialized, which calls back here once the ribbon exists.
                if (ComponentManager.Ribbon != null)
                {
                    // Commands are grouped by PanelName, so each distinct name gets one panel. For
                    // example, three commands on panel P and one on Q give a split button with
                    // three entries in P and a single large button in Q.
                    foreach (IGrouping<string, CommandData> group in CustomerData.Commands.GroupBy(cmd => cmd.PanelName))
                    {
                        CommandData cmd = group.FirstOrDefault();
                        string panelName = (cmd != null ? cmd.PanelName : string.Empty);
                        // The panel is resolved before the empty-name test, so an empty name still
                        // makes GetPluginRibbonPanel fall back to its default title.
                        RibbonPanel panel = GetPluginRibbonPanel(panelName);
                        if (!string.IsNullOrEmpty(panelName))
                        {
                            if (group.Count() == 1) // Add just one button/command
                            {
                                CommandData command = group.First();
                                AddPluginButton(panel.Source.Items, command);
                            }
                            else // Add button to the split button
                            {
                                RibbonSplitButton splitButton = GetPluginRibbonSplitButton(panel);
                                foreach (CommandData command in group)
                                {
                                    AddPluginButton(splitButton.Items, command);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // This runs on every call, including after failures. The handler removes itself
                // before calling UpdateRibbon, which adds it back here, so each later
                // ItemInitialized event with a ribbon present rebuilds the ribbon. The duplicate
                // checks in AddPluginButton and GetPluginRibbonSplitButton stop repeated rebuilds
                // from adding the same items twice.
                ComponentManager.ItemInitialized += ComponentManagerItemInitialized;
            }
        }

        public virtual void Terminate()
        {
            CustomerData.ApplicationTempFilesClear();

            Close();
        }

        public override AhuProject CommandInsertAhu(ref bool validateSystems, CustomerData customerData)
        {
            // A new session ID marks this insert run, as CommandUpdateAhu does for updates.
            customerData.SessionGuid = Guid.NewGuid();

            // The project always holds exactly one fresh PluginAhu. It is returned even when
            // BelviLix is not loaded, in which case it carries no duct data and validateSystems
            // stays false.
            AhuProject ahuProject = new AhuProject();
            PluginAhu ahu = new PluginAhu();
            ahu.CustomerData = customerData;
            ahuProject.Ahus.Add(ahu);

            validateSystems = false;
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                try
                {
                    // 1. Select all ducts and import data in data model.
                    BelviLixMgr.GetAirFlowsAndPressureDrops("Select all ductworks for air handling unit and hit Enter or continue without data by pressing Esc button", ahuProject.Ahus[0], customerData, false);
                }
                catch (ApplicationException ex)
                {
                    // An ApplicationException from the duct selection goes back to the caller.
                    // validateSystems stays false because the assignment below is skipped.
                    throw ex;
                }

                validateSystems = true;
            }

            return ahuProject;
        }


        public override AhuProject CommandImportAhu(CustomerData customerData, List<Type> knownTypes)
        {
            // This is worked out before the base import, so the install dialog validates systems
            // only when the BelviLix check passes.
            bool validateSystems = false;
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                validateSystems = true;
            }

            AhuProject ahuProject = base.CommandImportAhu(customerData, knownTypes);

            // A null import skips the compatibility check and the dialog, and null is returned.
            if (ahuProject != null)
            {
                // A fresh BelviLixAhu initialized from customerData supplies the expected
                // MagiPartType. Only the first imported unit is compared, ignoring case, so
                // "AHU_X" matches "ahu_x".
                BelviLixAhu ahu = new BelviLixAhu();
                ahu.CustomerData = customerData;
                ahu.InitializeProperties();

                BelviLixAhu projectAhu = ahuProject.Ahus[0] as BelviLixAhu;
                if (projectAhu == null || string.IsNullOrEmpty(projectAhu.MagiPartType) ||
                    !projectAhu.MagiPartType.ToLower().Equals(ahu.MagiPartType.ToLower()))
                {
                    MessageBox.Show("This file is not compatible for " + customerData.ApplicationName + ". Import command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                // The dialog is shown before returning, so by the time the caller gets the project
                // the user has already accepted or cancelled installation.
                ShowInstallDialog(validateSystems, customerData, ahuProject, InstallViewMode.Import);
            }

            return ahuProject;
        }

        public virtual List<BaseBelviLixAhu> CommandValidateAhu(CustomerData customerData, bool separateInletAndOutlet = false)
        {
            // The checks run in order and stop at the first failure: nothing selected, any unit
            // not connected to ducts, then any unit not calculated. Each failure shows a message
            // and returns null.
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                List<BaseBelviLixAhu> ahus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", true, customerData, false, separateInletAndOutlet);
                if (ahus == null || ahus.Count == 0)
                {
                    MessageBox.Show("There is not found any " + customerData.Customer + " part. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                if (ahus.Find(ahu => !((BelviLixAhu)ahu).IsConnectedToDucts()) != null)
                {
                    MessageBox.Show("The selected air handling unit is not connected to ducts. Please connect the air handling unit to ducts. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                if (ahus.Find(ahu => !((BelviLixAhu)ahu).IsCalculated()) != null)
                {
                    MessageBox.Show("The selected air handling unit is not calculated. Please balance ductwork before running this feature. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                List<string> warningTexts = new List<string>();
                // Warnings from every selected unit are collected into one list and shown
                // together, separated by blank lines.
                ahus.ForEach(a => warningTexts.AddRange(a.Validate(customerData, true)));
                if (warningTexts.Count > 0)
                {
                    WarningView dialog = new WarningView
                    {
                        DataContext = String.Join("\n\n", warningTexts.ToArray())
                    };

                    // The units are returned only when warnings exist and the user accepts the
                    // dialog. A clean result, a cancelled dialog or a failed BelviLix check all
                    // return null.
                    bool? result = dialog.ShowDialog();
                    if (result == true)
                        return ahus;
                }
                else
                {
                    MessageBox.Show("Selected air handling unit matches to the requirements of the ductworks.", customerData.GetApplicationNameVersion());
                }
            }
            else
            {
                MessageBox.Show("Validate air handling unit feature is not supported. It's available only if BelviLix for AutoCAD is loaded.", customerData.GetApplicationNameVersion());
            }

            return null;
        }

        public override bool OpenUpdateDialog(List<PluginAhu> originalAhus, AhuProject projectOut, CustomerData customerData)
        {
            bool result = false;

            // The systems currently in the drawing give the view model its comparison base for the
            // UpdateSelectionComparison view.
            List<PluginAhu> currentAhus = BelviLixMgr.GetBelviLixSystems();
            AutoCADInstallViewModel autoCADInstallVM = new AutoCADInstallViewModel(customerData, currentAhus, projectOut, InstallViewMode.UpdateSelectionComparison, true);
            bool? dialogResult = ShowInstallDialog(autoCADInstallVM, InstallViewMode.UpdateSelectionComparison);
            if (dialogResult == true)
            {
                // Each original unit is paired with the project unit of the same system type.
                // Replace copies the selection onto the original, and child components are removed
                // in every case before the Add check.
                foreach (BelviLixAhu oldAhu in originalAhus)
                {
                    PluginAhu selectedAhu = FindPairBySystemType(oldAhu, projectOut.Ahus);
                    if (selectedAhu.UpdateAction == UpdateActions.Replace)
                    {
                        oldAhu.Replace(selectedAhu);
                    }

                    oldAhu.RemoveChildren(true);
                    // Each original unit is removed when its own pair is marked Add.
                    if (selectedAhu.UpdateAction == UpdateActions.Add)
                    {
                        oldAhu.Remove();
                    }
                }
                // Installation starts only after every original has been processed, so
                // replacements and removals are done before new items are placed.
                InstallProducts(autoCADInstallVM.AhusAndComponentsVM, InstallViewMode.UpdateSelectionComparison);

                result = true;
            }
            // The view model is disposed whether or not the dialog was accepted.
            autoCADInstallVM.Dispose();

            return result;
        }

        public AhuProject CommandUpdateAhu(List<BaseBelviLixAhu> ahusToUpdate, CustomerData customerData, bool separateInletAndOutlet = false)
        {
            customerData.SessionGuid = Guid.NewGuid();

            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                List<BaseBelviLixAhu> ahus = null;
                // A passed-in list is copied; otherwise the user is asked to select. Only a null
                // result cancels, so an empty selection yields a project with no units.
                if (ahusToUpdate != null)
                {
                    ahus = new List<BaseBelviLixAhu>();
                    ahus.AddRange(ahusToUpdate);
                }
                else
                {
                    ahus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", true, customerData, false, separateInletAndOutlet);
                }

                if (ahus == null)
                {
                    MessageBox.Show("There is not found any " + customerData.Customer + " part. Update command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                AhuProject projectOut = new AhuProject();
                projectOut.Ahus.AddRange(ahus);
                return projectOut;
            }

            MessageBox.Show("Update feature is not supported. It's available only if BelviLix for AutoCAD is loaded.", customerData.GetApplicationNameVersion());

            return null;
        }

        public override void CommandViewAhu(CustomerData customerData)
        {
            // An empty or null selection ends the command silently, without the message the
            // validate and update commands show.
            List<BaseBelviLixAhu> ahus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", false, customerData, true, false);
            if (ahus == null || ahus.Count == 0) return;

            AhuProject ahuProject = new AhuProject();
            ahuProject.Ahus.AddRange(ahus);

            // View mode always passes validateSystems as true. In the private ShowInstallDialog it
            // also leaves the coordinate system untouched.
            ShowInstallDialog(true, customerData, ahuProject, InstallViewMode.View);
        }

        public void ShowInstallDialog(bool validateSystems, CustomerData customerData, AhuProject project, InstallViewMode viewMode)
        {
            List<PluginAhu> currentAhus = BelviLixMgr.GetBelviLixSystems();
            AutoCADInstallViewModel autoCADInstallVM = new AutoCADInstallViewModel(customerData, currentAhus, project, viewMode, validateSystems);
            var result = ShowInstallDialog(autoCADInstallVM, viewMode);
            if (result == true)
            {
                // InstallProducts runs in its default Import mode even when viewMode is View, so
                // on acceptance every selected unit is installed together with all its components.
                InstallProducts(autoCADInstallVM.AhusAndComponentsVM);
            }
            autoCADInstallVM.Dispose();
        }

        #endregion

        protected override bool MapComponentsToAhu(PluginAhu selectedAhu, PluginAhu newAhu)
        {
            // This is true when the selected unit has any component marked Add or the new unit has
            // more components. For example, 3 components none marked Add against 4 new ones gives
            // true. Every BelviLixAhuComponent of the new unit is then pointed at the selected
            // unit's Handle; other component types are left alone.
            if (selectedAhu.Childs.FindAll(component => component.UpdateAction == UpdateActions.Add).Count > 0 ||
                newAhu.Childs.Count > selectedAhu.Childs.Count)
            {
                foreach (var component in newAhu.Childs)
                {
                    BelviLixAhuComponent mcadComponent = component as BelviLixAhuComponent;
                    if (mcadComponent != null)
                    {
                        mcadComponent.ParentHandle = ((BelviLixAhu)selectedAhu).Handle;
                    }
                }

                return true;
            }

            return false;
        }

        protected RibbonPanel GetPluginRibbonPanel(string panelTitle = "")
        {
            // Title precedence: a non-empty panelTitle, else the first command's PanelName, else
            // the customer name.
            string title = CustomerData.Customer;
            if (CustomerData.Commands.Count > 0)
                title = CustomerData.Commands[0].PanelName;
            if (!string.IsNullOrEmpty(panelTitle))
                title = panelTitle;

            RibbonControl ribbonControl = ComponentManager.Ribbon;
            // The tab is matched by Title. This new instance is only added when no tab with that
            // title exists, so repeated calls reuse one tab.
            RibbonTab belvilixTab = new RibbonTab { Name = "BelviLix Plugins", Title = "BelviLix Plugins", Id = "BelviLix Plugins" };

            bool foundTab = false;
            RibbonTab oldActiveTab = ribbonControl.ActiveTab;
            foreach (RibbonTab tab in ribbonControl.Tabs)
            {
                if (tab.Title == "BelviLix Plugins")
                {
                    belvilixTab = tab;
                    foundTab = true;
                    break;
                }
            }
            if (!foundTab)
                ribbonControl.Tabs.Add(belvilixTab);

            // The tab is activated, then oldActiveTab is restored at the end, so the user's
            // current tab stays showing after the panel is added.
            belvilixTab.IsActive = true;

            RibbonPanelSource panelSource = new RibbonPanelSource { Title = title };
            RibbonPanel ribbonPanel = new RibbonPanel { Source = panelSource };

            bool foundRibbonPanel = false;
            // Panels are matched by source title, so commands with the same PanelName share one
            // panel.
            foreach (RibbonPanel rp in belvilixTab.Panels)
            {
                if (rp.Source.Title == title)
                {
                    ribbonPanel = rp;
                    foundRibbonPanel = true;
                    break;
                }
            }
            if (!foundRibbonPanel)
                belvilixTab.Panels.Add(ribbonPanel);

            ribbonPanel.IsVisible = true;

            ribbonControl.ActiveTab = oldActiveTab;

            return ribbonPanel;
        }

        protected void AddPluginButton(RibbonItemCollection items, CommandData command)
        {
            string methodName = command.MethodName;
            string name = command.Name;
            ImageSource largeImage = command.LargeImage;
            ImageSource smallImage = command.SmallImage;
            string tooltip = command.Tooltip;
            string description = command.Description;
            ImageSource tooltipImage = command.TooltipImage;

            // ----------------------------------------------------
            // AddCommand
            RibbonButton singleCommandButton = new RibbonButton
            {
                CommandParameter = methodName,
                Text = name,
                Name = name,
                Description = description,
                ShowText = true,
                ShowImage = true,
                LargeImage = largeImage,
                Image = smallImage,
                KeyTip = name,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                IsEnabled = command.IsEnabled
            };
            // CommandParameter carries the method name, which CommandHandler sends to the command
            // line on click. CommandHandler.CanExecute also needs the button's Name to be
            // non-empty.
            singleCommandButton.CommandHandler = new CommandHandler();

            // Tooltip
            RibbonToolTip singleCommandToolTip = new RibbonToolTip
            {
                Title = name,
                Content = tooltip,
                ExpandedContent = description,
                ExpandedImage = tooltipImage,
                IsHelpEnabled = false
            };

            singleCommandButton.ToolTip = singleCommandToolTip;
            singleCommandButton.IsToolTipEnabled = true;

            // Add button only if does not exsits
            bool isContained = false;
            // Duplicates are detected by Name, so of two commands with the same Name only the
            // first gets a button. The loop does not stop at the first match.
            foreach (RibbonItem item in items)
            {
                if (item.Name.Equals(singleCommandButton.Name))
                {
                    isContained = true;
                }
            }

            if (!isContained)
                items.Add(singleCommandButton);
        }

        private void ComponentManagerItemInitialized(object sender, RibbonItemEventArgs e)
        {
            // The handler waits until the ribbon exists, then unsubscribes before UpdateRibbon
            // adds it back in its finally block, so only one subscription remains.
            if (ComponentManager.Ribbon != null)
            {
                ComponentManager.ItemInitialized -= ComponentManagerItemInitialized;
                UpdateRibbon();
            }
        }

        private RibbonSplitButton GetPluginRibbonSplitButton(RibbonPanel parent)
        {
            RibbonSplitButton splitButton = new RibbonSplitButton();
            // The text comes from the first command overall or the customer name, not from the
            // parent panel, so split buttons in different panels share the same text.
            splitButton.Text = CustomerData.Customer;
            if (CustomerData.Commands.Count > 0)
                splitButton.Text = CustomerData.Commands[0].PanelName;
            splitButton.ShowText = true;
            splitButton.ShowImage = true;
            splitButton.IsSplit = true;
            splitButton.Size = RibbonItemSize.Large;

            // Add button only if does not exsits
            foreach (RibbonItem item in parent.Source.Items)
            {
                // An existing item is reused only when both its text and its type match. An item
                // with matching text but of another type is passed over, and a new split button is
                // added.
                if (item.Text.Equals(splitButton.Text))
                {
                    if (item is RibbonSplitButton)
                        return item as RibbonSplitButton;
                }
            }

            parent.Source.Items.Add(splitButton);

            return splitButton;
        }

        private bool? ShowInstallDialog(AutoCADInstallViewModel autoCADInstallVM, InstallViewMode viewMode)
        {
            bool? dialogResult = false;
            // The dialog runs inside a transaction on the active document that is always aborted,
            // so nothing done under it is committed. Callers install products afterwards, outside
            // this transaction.
            using (var transaction = ACAD.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
            {
                AutoCADInstallView dialog = new AutoCADInstallView(autoCADInstallVM);
                try
                {
                    // AutoCAD runtime exceptions from the dialog are swallowed and leave the
                    // result false, which callers treat as cancelled.
                    dialogResult = dialog.ShowDialog();
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }

                dialog = null;
                transaction.Abort();
            }

            // The current coordinate system is restored after every mode except View.
            if (viewMode != InstallViewMode.View)
                ACADUtils.RestoreCurrentCoordinateSystem();

            return dialogResult;
        }

        private void InstallProducts(List<InstallPluginAhuViewModel> installPluginAhuViewModel, InstallViewMode mode = InstallViewMode.Import)
        {
            // Three passes follow: install products, link selected units that share an ID, then
            // save every selected unit.
            Dictionary<string, List<BelviLixAhu>> relatedAhus = new Dictionary<string, List<BelviLixAhu>>();
            foreach (var ahu in installPluginAhuViewModel)
            {
                BelviLixAhu ahuItem = ahu.Ahu as BelviLixAhu;
                if (ahuItem != null)
                {
                    // A failed unit install leaves the outer loop, so no further units or
                    // components are installed. Unselected units are not installed, but in update
                    // mode their components may still be.
                    if (ahuItem.Selected && !InstallProduct(ahuItem))
                    {
                        break;
                    }

                    // Statistics are updated for every non-deleted unit in update mode, selected
                    // or not.
                    if (mode == InstallViewMode.UpdateSelectionComparison && ahuItem.UpdateAction != UpdateActions.Delete)
                        UpdateStatistics(ahuItem);

                    foreach (BelviLixAhuComponent component in ahuItem.Childs)
                    {
                        // In update mode only components that are marked Add and selected are
                        // installed. In Import mode every component of a selected unit is
                        // installed. Other modes install none.
                        if ((mode == InstallViewMode.UpdateSelectionComparison &&
                            component.UpdateAction == UpdateActions.Add && component.Selected) ||
                            (mode == InstallViewMode.Import && ahuItem.Selected)
                            )
                        {
                            if (!InstallProduct(component))
                            {
                                // A failed component install stops only the remaining components
                                // of that unit.
                                break;
                            }
                        }
                    }
                }
            }

            List<BelviLixAhu> selectedAhus = new List<BelviLixAhu>();
            foreach (var ahu in installPluginAhuViewModel)
            {
                BelviLixAhu ahuItem = ahu.Ahu as BelviLixAhu;
                if (ahuItem != null && ahuItem.Selected)
                {
                    selectedAhus.Add(ahuItem);
                }
            }
            foreach(BelviLixAhu ahu in selectedAhus)
            {
                if (!relatedAhus.ContainsKey(ahu.ID))
                {
                    // find all ahus with the same ID
                    List<BelviLixAhu> ahusWithSameID = selectedAhus.FindAll(ah => ah.ID == ahu.ID);
                    // Only IDs shared by two or more selected units are linked and recorded in
                    // relatedAhus.
                    if (ahusWithSameID.Count > 1)
                    {
                        foreach (BelviLixAhu ahuWithSameID in ahusWithSameID)
                        {
                            // Each member gets the handle of the first other member with a
                            // different handle. With A, B and C sharing an ID, A links to B, while
                            // B and C both link to A.
                            ahuWithSameID.RelatedAhusHandle = ahusWithSameID.Find(relatedAhu => relatedAhu.Handle != ahuWithSameID.Handle).Handle;
                        }
                        relatedAhus.Add(ahu.ID, ahusWithSameID);
                    }
                }
            }
            foreach (BelviLixAhu ahu in selectedAhus)
            {
                // Saving comes after linking, so each saved unit already carries its
                // RelatedAhusHandle.
                ahu.SaveAhu();
            }
        }

        private void LoadCuix()
        {
            try
            {
                // A missing file is skipped. Any other error, including a second load failure, is
                // swallowed.
                string cuixFile = CustomerData.GetCUIXFilePath();
                if (File.Exists(cuixFile))
                {
                    try
                    {
                        // Unloading first clears any copy already loaded before the file is loaded
                        // again. If either call throws, the unload and load are repeated once.
                        WAPI.UnloadPartialMenu(cuixFile);
                        WAPI.LoadPartialMenu(cuixFile);
                    }
                    catch (Exception)
                    {
                        WAPI.UnloadPartialMenu(cuixFile);
                        WAPI.LoadPartialMenu(cuixFile);
                    }
                }
            }
            catch (Exception) { }
        }
        #endregion
    }
}
