/*
 * Connects an air handling unit plugin to AutoCAD: it builds a ribbon button for each configured
 * command, loads a partial menu file, and runs the insert, import, validate, update and view
 * commands. Initialize subscribes to ribbon item creation. One handler builds the ribbon once the
 * ribbon exists. The other loads the menu file one time. Most commands first check that BelviLix
 * is loaded, then select units through BelviLixMgr, wrap them in an AhuProject and open the
 * install dialog. On confirmation, InstallProducts installs the chosen units and components, links
 * units that share an ID, and saves them. CommandHandler turns ribbon clicks into command strings
 * for the active document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.Data;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.Windows;

using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.AutoCAD.BL;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using BelviLix.Plugins.ViewModels;

namespace BelviLix.Plugins.AutoCAD
{
    /// <summary>
    /// Application is registered for AutoCAD
    /// </summary>
    public class AutoCADAhuPluginApplication : AhuPluginApplication, IExtensionApplication
    {
        /// <summary>
        /// Static, so it is shared by every instance; it is set after the first load attempt
        /// whether or not that attempt succeeded.
        /// </summary>
        private static Boolean cuixLoaded = false;

        public AutoCADAhuPluginApplication(string pluginName, string loggingConfigurationFile)
            : base(pluginName, loggingConfigurationFile)
        {
        }

        /// <summary>
        /// Initialize AutoCAD BelviLix Air Handling Unit Plugin
        /// </summary>
        public override void Initialize()
        {
            // Errors from base initialization or from the subscriptions are shown to the user
            // instead of escaping Initialize.
            try
            {
                base.Initialize();
                // A named handler is used so that it can unsubscribe itself once the ribbon
                // exists. The anonymous handler below stays subscribed but does nothing after the
                // flag is set.
                ComponentManager.ItemInitialized += new EventHandler<RibbonItemEventArgs>(ComponentManagerItemInitialized);
                
                // RibbonControl is created when the Panel is activated first time so the initializing is done by subscribing the ItemInitialized event
                ComponentManager.ItemInitialized += delegate(object s, RibbonItemEventArgs e)
                {
                    if (!cuixLoaded)
                    {
                        // A missing or failing menu file is shown here, not thrown into the
                        // ribbon's event.
                        try
                        {
                            LoadCuix();
                        }
                        catch (System.Exception ex)
                        {
                            base.ShowException(ex, base.PluginName);
                        }
                        // Set whether or not LoadCuix succeeded, so a failure is shown once and
                        // not again for every later ribbon item.
                        cuixLoaded = true;
                    }
                };
            }
            catch (System.Exception ex)
            {
                base.ShowException(ex, base.PluginName);
            }
        }

        /// <summary>
        /// Does nothing when the ribbon does not exist yet. Because tab, panel, split button and
        /// buttons are each looked up before being created, repeated calls add nothing twice.
        /// </summary>
        public void UpdateRibbon()
        {
            if (ComponentManager.Ribbon != null)
            {
                try
                {
                    var panel = GetPluginRibbonPanel();
                    RibbonSplitButton splitButton = GetPluginRibbonSplitButton(panel);
                    // Buttons whose name already appears in the split button are skipped by
                    // AddPluginButton.
                    CustomerData.Commands.ForEach(c => AddPluginButton(splitButton.Items, c));
                }
                catch (System.Exception ex)
                {
                    base.ShowException(ex, base.PluginName);
                }
            }
        }

        /// <summary>
        /// Closes the AutoCAD BelviLix Air Handling Unit Plugin
        /// </summary>
        public virtual void Terminate()
        {
            // Temporary files are cleared before Close runs.
            CustomerData.ApplicationTempFilesClear();
            Close();
        }

        /// <summary>
        /// Method for entity insert
        /// </summary>
        public override AhuProject CommandInsertAhu(ref bool validateSystems,  CustomerData customerData)
        {
            // Every insert starts a new session ID.
            customerData.SessionGuid = Guid.NewGuid();
            // Stays false unless ductwork data was fetched without an exception.
            validateSystems = false;
            var project = new AhuProject();
            var tmpAhu = new PluginAhu();
            tmpAhu.CustomerData = customerData;
            project.Ahus.Add(tmpAhu);

            //Required data can be fetched from AutoCAD Obrevel BelviLixAir when it's available
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                // The version argument is the same as in the other commands; without BelviLix no
                // ductwork data is read and an empty unit is returned.
                try
                {
                    var prompt = "Select all ductworks for air handling unit and hit Enter or continue without data by pressing Esc button";

                    // Fills the single unit in the project (index 0) with airflows and pressure
                    // drops from the ductworks the user selects. Exceptions of any type leave this
                    // method.
                    BelviLixMgr.GetAirFlowsAndPressureDrops(prompt, project.Ahus[0], customerData, false);
                }
                catch (ApplicationException e)
                {
                    throw e;
                }

                // Reached only when the fetch returned normally.
                validateSystems = true;
            }

            return project;
        }

        /// <summary>
        /// Runs the base import, then accepts the result only if the first unit's part type matches
        /// that of a freshly initialized BelviLixAhu. The install dialog is opened in insert mode,
        /// and systems are validated only if BelviLix is loaded.
        /// </summary>
        public override AhuProject CommandImportAhu(CustomerData customerData, List<Type> knownTypes)
        {
            bool isBelviLixLoaded = false;
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                isBelviLixLoaded = true;
            }

            AhuProject projectOut = base.CommandImportAhu(customerData, knownTypes);

            if (projectOut != null)
            {
                // This unit is only a reference: InitializeProperties sets its MagiPartType for
                // the comparison below.
                var ahu = new BelviLixAhu();
                ahu.CustomerData = customerData;
                ahu.InitializeProperties();

                // Only the first unit in the imported file is compared, and it must be a
                // BelviLixAhu, or the part-type check below cannot run.
                var importedAhu = projectOut.Ahus[0] as BelviLixAhu;

                // ToLower on both sides makes the comparison ignore case, so "AHU" and "ahu"
                // match.
                if (!importedAhu.MagiPartType.ToLower().Equals(ahu.MagiPartType.ToLower()))
                {
                    System.Windows.MessageBox.Show("This file is not compatible for " + customerData.ApplicationName + ". Import command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                // The dialog's outcome is not reported: projectOut is returned whether the user
                // installed or cancelled.
                ShowInstallDialog(isBelviLixLoaded, customerData, projectOut, InstallViewMode.InsertMode);
            }

            return projectOut;
        }

        /// <summary>
        /// Validation requires every selected unit to be connected to ducts and calculated; any one
        /// that fails cancels the command. The list is returned only when warnings exist and the
        /// user confirms them, which gives the form CommandUpdateAhu accepts as ahusToUpdate.
        /// </summary>
        public virtual List<BaseBelviLixAhu> CommandValidateAhu(CustomerData customerData, bool separateInletAndOutlet = false)
        {
            if (!MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                MessageBox.Show("Validate air handling unit feature is not supported. It's available only if BelviLix for AutoCAD is loaded.", customerData.GetApplicationNameVersion());
                return null;
            }
            List<BaseBelviLixAhu> ahus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", true, customerData, false, separateInletAndOutlet);
            if (ahus == null || ahus.Count == 0)
            {
                System.Windows.MessageBox.Show("There is not found any " + customerData.Customer + " part. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                return null;
            }

            // Every selected item is cast to BelviLixAhu; Find stops at the first unit that fails
            // the check.
            if (ahus.Find(ahu => !((BelviLixAhu)ahu).IsConnectedToDucts()) != null)
            {
                System.Windows.MessageBox.Show("The selected air handling unit is not connected to ducts. Please connect the air handling unit to ducts. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                return null;
            }
            if (ahus.Find(ahu => !((BelviLixAhu)ahu).IsCalculated()) != null)
            {
                System.Windows.MessageBox.Show("The selected air handling unit is not calculated. Please balance ductwork before running this feature. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                return null;
            }

            var warningTexts = new List<string>();

            // Warnings from all units are collected into one list before anything is shown.
            ahus.ForEach(a => warningTexts.AddRange(a.Validate(customerData, true)));

            if (warningTexts.Count > 0)
            {
                var warningView = new BelviLix.Plugins.UI.Views.WarningView();
                // A blank line separates each warning in the dialog text.
                warningView.DataContext = string.Join("\n\n", warningTexts.ToArray());
                var result = warningView.ShowDialog();
                // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or
                // null) leads to the final null.
                if (result == true)
                {
                    return ahus;
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Selected air handling unit matches to the requirements of the ductworks.", customerData.GetApplicationNameVersion());
            }

            // Null here means either that there were no warnings or that the user declined them.
            return null;
        }

        /// <summary>
        /// In update mode, each original unit is paired with its edited unit by system type. The
        /// pair's UpdateAction decides whether the original is replaced, updated or removed.
        /// Returns true only when the dialog was confirmed.
        /// </summary>
        public override bool OpenUpdateDialog(List<PluginAhu> originalAhus, AhuProject projectOut, CustomerData customerData)
        {
            bool isUpdated = false;

            AutoCADInstallViewModel autoCADInstallVM = new AutoCADInstallViewModel(customerData, BelviLixMgr.GetBelviLixSystems(), projectOut, InstallViewMode.UpdateMode, true);
            if (ShowInstallDialog(autoCADInstallVM, InstallViewMode.UpdateMode) == true)
            {
                // Each original unit is cast to BelviLixAhu.
                foreach (BelviLixAhu ahu in originalAhus)
                {
                    var matchingAhu = FindPairBySystemType(ahu, projectOut.Ahus);

                    if (matchingAhu.UpdateAction == UpdateActions.Replace)
                    {
                        ahu.Replace(matchingAhu);
                    }
                    else if (matchingAhu.UpdateAction == UpdateActions.UpdateToExisting)
                    {
                        ahu.UpdateData(matchingAhu);
                    }
                    
                    // Children are removed for every original unit, whatever its action;
                    // InstallProducts below then works from the dialog's view models.
                    ahu.RemoveChildren(true);

                    // Each drawn unit is removed when its own pair is marked Remove.
                    if (matchingAhu.UpdateAction == UpdateActions.Remove) //Remove
                    {
                        ahu.Remove();
                    }
                }

                // Update mode limits component installation to components marked Remove and
                // selected, and it records statistics for changed units.
                InstallProducts(autoCADInstallVM.AhusAndComponentsVM, InstallViewMode.UpdateMode);

                isUpdated = true;
            }

            // Disposed whether the dialog was confirmed or not.
            autoCADInstallVM.Dispose();

            return isUpdated;
        }

        /// <summary>
        /// Opens no dialog: it only collects the units to update, either from the given list or
        /// from a new selection, into a project.
        /// </summary>
        public AhuProject CommandUpdateAhu(List<BaseBelviLixAhu> ahusToUpdate, CustomerData customerData, bool separateInletAndOutlet = false)
        {
            // A new session ID is set even when the command is cancelled below.
            customerData.SessionGuid = Guid.NewGuid();
            if (!MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400))
            {
                MessageBox.Show("Update feature is not supported. It's available only if BelviLix for AutoCAD is loaded.", customerData.GetApplicationNameVersion());
                return null;
            }

            List<BaseBelviLixAhu> ahus = null;
            if (ahusToUpdate != null)
            {
                // The new list holds the same unit objects as the caller's list.
                ahus = new List<BaseBelviLixAhu>();
                ahus.AddRange(ahusToUpdate);
            }
            else
            {
                ahus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", true, customerData, false, separateInletAndOutlet);
            }

            // Only a null selection cancels; an empty selection gives a project with no units.
            if (ahus == null)
            {
                System.Windows.MessageBox.Show("There is not found any " + customerData.Customer + " part. Update command will be cancelled.", customerData.GetApplicationNameVersion());
                return null;
            }

            var project = new AhuProject();
            project.Ahus.AddRange(ahus);
            return project;
        }

        /// <summary>
        /// Unlike the other commands, this one does not check whether BelviLix is loaded. An empty
        /// or null selection ends the command without a message.
        /// </summary>
        public override void CommandViewAhu(CustomerData customerData)
        {
            List<BaseBelviLixAhu> ahus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", false, customerData, true);
            if (ahus == null || ahus.Count == 0)
            {
                return;
            }

            var project = new AhuProject();
            project.Ahus.AddRange(ahus);

            // View mode with validateSystems true; products are installed only if the dialog
            // returns true.
            ShowInstallDialog(true, customerData, project, InstallViewMode.ViewMode);
        }

        /// <summary>
        /// Builds the view model from the current BelviLix systems, installs in the default insert
        /// mode on confirmation, and disposes the view model in both cases.
        /// </summary>
        public void ShowInstallDialog(bool validateSystems, CustomerData customerData, AhuProject project, InstallViewMode viewMode)
        {
            AutoCADInstallViewModel autoCADInstallVM = new AutoCADInstallViewModel(customerData, BelviLixMgr.GetBelviLixSystems(), project, viewMode, validateSystems);
            if (ShowInstallDialog(autoCADInstallVM, viewMode) == true)
            {
                InstallProducts(autoCADInstallVM.AhusAndComponentsVM);
            }

            autoCADInstallVM.Dispose();
        }

        /// <summary>
        /// Components need remapping when the selected unit has a child marked Remove or the new
        /// unit has more children. For example, 2 existing children, none removed, against 3 new
        /// ones returns true. Only children that are BelviLixAhuComponent get the selected unit's
        /// handle as ParentHandle.
        /// </summary>
        protected override bool MapComponentsToAhu(PluginAhu selectedAhu, PluginAhu newAhu)
        {
            // MagiPlugin instance can contain AHU or Components. InstallPluginAHUView shows AHU and Components -> Map components to AHU
            if ((selectedAhu.Childs.FindAll(component => component.UpdateAction == UpdateActions.Remove).Count > 0 ||
                         newAhu.Childs.Count > selectedAhu.Childs.Count))
            {
                foreach (var component in newAhu.Childs)
                {
                    var magiComponent = component as BelviLixAhuComponent;
                    if (magiComponent != null)
                    {
                        magiComponent.ParentHandle = ((BelviLixAhu)selectedAhu).Handle;
                    }
                }

                return true;
            }
            return false;
        }

        #region Private functions

        /// <summary>
        /// The panel title is the first command's PanelName, or the customer name if there are no
        /// commands. The tab and the panel are each reused when found by title and created
        /// otherwise.
        /// </summary>
        protected RibbonPanel GetPluginRibbonPanel()
        {
            string title = CustomerData.Customer;
            if (CustomerData.Commands.Count > 0)
            {
                title = CustomerData.Commands[0].PanelName;
            }

            RibbonControl ribbon = ComponentManager.Ribbon;
            // This new tab is used only if no tab with the same title exists.
            RibbonTab mpTab = new RibbonTab();
            mpTab.Name = "BelviLix Plugins";
            mpTab.Title = "BelviLix Plugins";
            mpTab.Id = "BelviLix Plugins";
            bool isCustomTabCreated = false;

            // Saved so that the user's active tab is restored at the end, even though the plugin
            // tab is activated below.
            var oldActiveTab = ribbon.ActiveTab;

            foreach (var tab in ribbon.Tabs)
            {
                // Tabs are matched by title, so every plugin shares one "BelviLix Plugins" tab.
                if (tab.Title == "BelviLix Plugins")
                {
                    mpTab = tab;
                    isCustomTabCreated = true;
                    break;
                }
            }
            
            if(!isCustomTabCreated)
            {
                ribbon.Tabs.Add(mpTab);
                isCustomTabCreated = true;
            }

            mpTab.IsActive = true;

            RibbonPanelSource panelSource = new RibbonPanelSource() { Title = title };
            RibbonPanel panel = new RibbonPanel();
            panel.Source = panelSource;

            bool isPanelCreated = false;

            // Panels are matched by their source title, so commands sharing a PanelName share one
            // panel.
            foreach (var pan in mpTab.Panels)
            {
                if (pan.Source.Title == title)
                {
                    panel = pan;
                    isPanelCreated = true;
                    break;
                }
            }

            if (!isPanelCreated)
            {
                mpTab.Panels.Add(panel);
                isPanelCreated = true;
            }

            panel.IsVisible = true;

            ribbon.ActiveTab = oldActiveTab;

            return panel;
        }

        /// <summary>
        /// Builds a large vertical button from the command data. CommandParameter holds the
        /// command's MethodName, which CommandHandler sends to the command line. The button's Name
        /// is the command name and serves as the duplicate key.
        /// </summary>
        protected void AddPluginButton(RibbonItemCollection items, CommandData command)
        {
            string executeString = command.MethodName;
            string text = command.Name;
            ImageSource largeImage = command.LargeImage;
            ImageSource smallImage = command.SmallImage;
            string tooltipText = command.Tooltip;
            string description = command.Description;
            ImageSource tooltipImage = command.TooltipImage;

            RibbonButton btn = new RibbonButton();
            btn.CommandParameter = executeString;
            btn.Text = text;
            btn.Name = text;
            btn.Description = description;
            btn.ShowText = true;
            btn.ShowImage = true;
            btn.LargeImage = largeImage;
            btn.Image = smallImage;
            btn.KeyTip = text;
            btn.Size = RibbonItemSize.Large;
            btn.Orientation = System.Windows.Controls.Orientation.Vertical;
            
            // CommandHandler acts only when the parameter it receives is a RibbonButton with a
            // non-empty Name.
            btn.CommandHandler = new CommandHandler();

            RibbonToolTip toolTip = new RibbonToolTip();
            toolTip.Title = text;
            toolTip.Content = tooltipText;
            toolTip.ExpandedContent = description;
            toolTip.ExpandedImage = tooltipImage;
            toolTip.IsHelpEnabled = false;
            btn.ToolTip = toolTip;
            btn.IsToolTipEnabled = true;

            // The loop does not stop at a match; the result is the same.
            bool isContained = false;
            foreach (RibbonItem ribbonItem in items)
            {
                if (ribbonItem.Name.Equals(btn.Name))
                {
                    isContained = true;
                }
                
            }
            
            if (!isContained)
            {
                items.Add(btn);
            }
        }

        /// <summary>
        /// Ribbon items can initialize before the ribbon itself exists, so this waits for a
        /// non-null ribbon. It then removes itself (an equal delegate removes the earlier
        /// subscription) and builds the ribbon once.
        /// </summary>
        private void ComponentManagerItemInitialized(object sender, RibbonItemEventArgs e)
        {
            // make sure that the RibbonControl is loaded
            if (ComponentManager.Ribbon != null)
            {
                // unsubscribe the event
                ComponentManager.ItemInitialized -= new EventHandler<RibbonItemEventArgs>(ComponentManagerItemInitialized);
                // and load my custom ribbon tabs          
                UpdateRibbon();
            }
        }

        /// <summary>
        /// The split button is found on the panel by its text and its type, or created and added
        /// when there is none, so later calls reuse one split button.
        /// </summary>
        private RibbonSplitButton GetPluginRibbonSplitButton(RibbonPanel parent)
        {
            RibbonSplitButton splitButton = new RibbonSplitButton();
            splitButton.Text = CustomerData.Customer;
            if (CustomerData.Commands.Count > 0)
            {
                splitButton.Text = CustomerData.Commands[0].PanelName;
            }

            splitButton.ShowText = true;
            splitButton.ShowImage = true;
            splitButton.IsSplit = true;
            splitButton.Size = RibbonItemSize.Large;

            foreach (var item in parent.Source.Items)
            {
                if (item.Text.Equals(splitButton.Text) && item is RibbonSplitButton)
                {
                    return (RibbonSplitButton)item;
                }
            }

            parent.Source.Items.Add(splitButton);

            return splitButton;
        }

        /// <summary>
        /// Show install dialog and clean up Acad transaction
        /// </summary>
        private bool? ShowInstallDialog(AutoCADInstallViewModel autoCADInstallVM, InstallViewMode viewMode)
        {
            // The transaction is kept open only while the modal dialog runs and is then aborted,
            // not committed.
            bool? result = null;
            // The dialog runs against the active document, which must exist.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                var installView = new BelviLix.Plugins.UI.AutoCADInstallView(autoCADInstallVM);
                result = installView.ShowDialog();
                installView = null;
                // abort transaction in order to free memory used by ViewModel to hold Acad related part
                tr.Abort();
            }
            
            // Restore modified current coordinate system unless in view mode
            if(viewMode != InstallViewMode.ViewMode)
            {
                // Insert and update modes restore the current coordinate system after the dialog;
                // view mode leaves it as is.
                ACADUtils.RestoreCurrentCoordinateSystem();
            }

            return result;
        }

        /// <summary>
        /// Install Product(s) to AutoCAD
        /// </summary>
        private void InstallProducts(List<InstallPluginAhuViewModel> installPluginAhuViewModel, InstallViewMode mode = InstallViewMode.InsertMode)
        {
            // Works in four passes: install selected units and their components, collect the
            // selected units, link units that share an ID, then save every selected unit.
            var relatedAhus = new Dictionary<string, List<BelviLixAhu>>();

            foreach (var ahuVM in installPluginAhuViewModel)
            {
                // View models whose unit is not a BelviLixAhu are skipped here and in the
                // collecting pass.
                if (!(ahuVM.Ahu is BelviLixAhu))
                {
                    continue;
                }

                if (ahuVM.Ahu.Selected == true)
                {
                    // A failed unit install ends the whole first pass, so later units are not
                    // installed. The linking and saving below still run for every selected unit.
                    if (!base.InstallProduct(ahuVM.Ahu))
                    {
                        break;
                    }
                }

                //If (Update mode and ahu was changed) or Import mode
                if (mode == InstallViewMode.UpdateMode && ahuVM.Ahu.UpdateAction != UpdateActions.None)
                {
                    // Statistics are recorded only in update mode and only for units whose
                    // UpdateAction is not None.
                    UpdateStatistics(ahuVM.Ahu);
                }

                foreach (BelviLixAhuComponent component in ahuVM.Ahu.Childs)
                {
                    // In insert mode every component of a selected unit is installed; in update
                    // mode only components that are selected and marked Remove are installed.
                    if ((mode == InstallViewMode.UpdateMode && component.UpdateAction == UpdateActions.Remove && component.Selected == true) ||
                        (mode == InstallViewMode.InsertMode && ahuVM.Ahu.Selected == true))
                    {
                        if (!base.InstallProduct(component))
                        {
                            // A failed component install stops only this unit's components; the
                            // next unit is still processed.
                            break;
                        }
                    }
                }
            }

            var selectedAhus = new List<BelviLixAhu>();

            foreach (var ahuVM in installPluginAhuViewModel)
            {
                if (!(ahuVM.Ahu is BelviLixAhu))
                {
                    continue;
                }

                if (ahuVM.Ahu.Selected == true)
                {
                    selectedAhus.Add(ahuVM.Ahu as BelviLixAhu);
                }
            }

            //Map ahu with other ahus in the dictionary
            foreach (BelviLixAhu ahu in selectedAhus)
            {
                // Each ID group is handled once; groups with a single unit are not added, so they
                // are checked again but never linked.
                if (!relatedAhus.ContainsKey(ahu.ID))
                {
                    var ahusWithSameID = selectedAhus.FindAll(a => a.ID == ahu.ID);

                    //Ahu with same id found from the list and it's not a ahu itself
                    if (ahusWithSameID.Count > 1)
                    {
                        foreach (var ahuWithSameID in ahusWithSameID)
                        {
                            // Each unit gets the handle of the first other unit in its group. For
                            // A, B and C sharing an ID: A gets B, B gets A, and C gets A.
                            ahuWithSameID.RelatedAhusHandle = ahusWithSameID.Find(relatedAhu => relatedAhu.Handle != ahuWithSameID.Handle).Handle;
                        }

                        relatedAhus.Add(ahu.ID, ahusWithSameID);
                    }
                }
            }

            foreach (BelviLixAhu ahu in selectedAhus)
            {
                // Saving comes after the linking loop, so RelatedAhusHandle is already set when
                // SaveAhu runs.
                ahu.SaveAhu();
            }
            
        }

        /// <summary>
        /// Load CUIX file
        /// </summary>
        private void LoadCuix()
        {
            // First try fetch path from repository
            string cuixPath = CustomerData.GetCUIXFilePath();

            // A missing file is reported through an ApplicationException, which the Initialize
            // handler shows.
            if (!File.Exists(cuixPath))
            {
                throw new ApplicationException("Could not find the missing file: " + cuixPath);
            }

            try
            {
                // Ad an option for removing existing menu group.
                try
                {
                    // If loading fails, the group is unloaded once and loaded again; if the retry
                    // also fails, the error is passed on.
                    Autodesk.AutoCAD.ApplicationServices.Application.LoadPartialMenu(cuixPath);
                }
                catch (System.Exception)
                {
                    Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu(cuixPath);
                    Autodesk.AutoCAD.ApplicationServices.Application.LoadPartialMenu(cuixPath);
                }
            }
            catch (System.Exception ex)
            {
                // Any load failure, including a failed retry, is wrapped with the file path, and
                // the cause is kept as the inner exception.
                throw new ApplicationException("Could not load the menu file: " + cuixPath, ex);
            }
        }

        #endregion
    }

    /// <summary>
    /// The accessors of CanExecuteChanged are empty, so the event is never raised and subscribers
    /// are ignored.
    /// </summary>
    public class CommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            if (parameter is RibbonButton)
            {
                RibbonButton button = parameter as RibbonButton;
                return !String.IsNullOrEmpty(button.Name);
            }
            return false;
        }

        public void Execute(object parameter)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (parameter is RibbonButton)
            {
                RibbonButton btn = parameter as RibbonButton;
                // The trailing space ends the command as Enter would. The arguments activate the
                // document, do not wrap up an inactive document, and do not echo the command.
                doc.SendStringToExecute(btn.CommandParameter + " ", true, false, false);
            }
        }
    }
}
