using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Interop;


namespace Fuzor_Civil3D
{
    public class FuzorPluginFromToolbox : IExtensionApplication
    {

        /// <summary>
        /// This is both the tab title and its Id. FindTab matches on it, so the duplicate check
        /// depends on this value.
        /// </summary>
        public const string s_FuzorPluginID = "Fuzor Plugin";
        public void Initialize()
        {
            // If the ribbon is not ready yet, building waits for the first ItemInitialized event
            // that sees a ribbon; if it is, the tab is built now.
            if (ComponentManager.Ribbon == null)
            {
                ComponentManager.ItemInitialized += new EventHandler<Autodesk.Windows.RibbonItemEventArgs>(ComponentManager_ItemInitialized);
            }
            else
            {
                AddFuzorTab();
            }
            // A workspace switch can rebuild the ribbon, so AddFuzorTab runs again whenever
            // WSCURRENT changes.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += new SystemVariableChangedEventHandler(TrapWSCurrentChange);
        }

        public void Terminate()
        {

        }

        [CommandMethod("FuzorAddInRibbon")]
        public void EntryPoint()
        {
            AddFuzorTab();
        }

        void ComponentManager_ItemInitialized(object sender, RibbonItemEventArgs e)
        {
            if (ComponentManager.Ribbon != null)
            {
                AddFuzorTab();
                // The handler is removed after the first build so that later item initializations
                // do not rebuild the tab. It stays attached until the ribbon exists.
                ComponentManager.ItemInitialized -= new EventHandler<Autodesk.Windows.RibbonItemEventArgs>(ComponentManager_ItemInitialized);
            }
        }
        public void TrapWSCurrentChange(object sender, SystemVariableChangedEventArgs e)
        {
            if (e.Name.Equals("WSCURRENT"))
            {
                AddFuzorTab();
            }
        }
        public void  AddFuzorTab()
    {
        try
        {
            // The tab is only added in the civil edition. Other editions get nothing.
            if (Utilities.IsCivil3D)
            {
                // AddFuzorTab runs on ribbon init and on every workspace switch, so this lookup
                // stops a second Fuzor tab from being added when one already exists.
                if (ComponentManager.Ribbon.FindTab(s_FuzorPluginID) != null) return;
                RibbonTab rtab = this.CreateRibbon(s_FuzorPluginID);
                if (rtab == null) return;
                RibbonPanelSource panelSource =
                    this.CreateButtonPannel("Fuzor", rtab);
                if (panelSource == null) return;
                RibbonButton launchButton =
                          this.CreateButton("Launch Fuzor", "LaunchFuzor", "Fuzor_Civil3D.icons.FuzorLogo.png", panelSource);
            }
        }
        catch (System.Exception)
        {

        }
    }

    private RibbonTab CreateRibbon(string str)
    {
        RibbonControl ribCntrl = ComponentManager.Ribbon;
        RibbonTab rtab = new RibbonTab();
        //give the new tab a title
        rtab.Title = str;
        //give it an Id
        rtab.Id = str;
        //add the tab to the ribbon's collection
        ribCntrl.Tabs.Add(rtab);
        rtab.IsActive = true;
        return rtab;
    }
    private RibbonPanelSource CreateButtonPannel(string str,
        RibbonTab rtab)
    {
        RibbonPanelSource rps = new RibbonPanelSource();
        //give the new panel source a title
        rps.Title = str;
        //Create a ribbon panel with a source; Add to panel collection
        RibbonPanel panel = new RibbonPanel();
        panel.Source = rps;
        rtab.Panels.Add(panel);
        return rps;
    }
    private RibbonButton CreateButton(string str, string CommandParameter, string pngFile, RibbonPanelSource rps)
    {
        // Add a new button
        RibbonButton rb = new RibbonButton();
        //give the new button some text to display
        rb.Text = str;
        //give it an Id
        rb.Id = str;
        //the parameter passed to the command handler on clicking the button
        rb.CommandParameter = CommandParameter;
        //set the button size property and the image and text display properties.
        rb.ShowImage = true;
        rb.ShowText = true;
        rb.Size = RibbonItemSize.Large;
        rb.Orientation = System.Windows.Controls.Orientation.Vertical;
        //image large
        rb.LargeImage = Utilities.LoadImage(pngFile);
        //attach the command handler
        rb.CommandHandler = new AdskCommandHandler();
        // Add to the panel
        rps.Items.Add(rb);
        return rb;
    }
}
}
