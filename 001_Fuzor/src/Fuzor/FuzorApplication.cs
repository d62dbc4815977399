using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;

namespace Fuzor
{
    /// <summary>
    /// The add-in's start: builds the ribbon and keeps the one Command of the session, which
    /// subscribes its document handlers at the launch and syncs what they record when the host
    /// idles, or ends the session once the link has ended. The host makes a new object per click,
    /// so the buttons reach this Command through m_pCommand.
    /// </summary>
    public class FuzorApplication : IExternalApplication
    {
        public static Command m_pCommand;

        public Result OnStartup(UIControlledApplication application)
        {
            m_pCommand = new Command();
            application.Idling += OnIdling;
            ButtonManager.Get().CreateRibbon(application);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            application.Idling -= OnIdling;
            m_pCommand.SubscribeDocumentEvents(application.ControlledApplication, false);
            if (FuzorTaskManager.Get() != null)
            {
                FuzorTaskManager.Get().DisConnect();
            }
            return Result.Succeeded;
        }

        void OnIdling(object sender, IdlingEventArgs e)
        {
            if (FuzorTaskManager.Get() != null)
            {
                FuzorTaskManager.Get().Update();
                if (FuzorTaskManager.Get().m_bIsConnected == false)
                {
                    m_pCommand.EndSession();
                    return;
                }
                m_pCommand.SyncChanges();
            }
        }
    }

    /// <summary>
    /// Launches the viewer product of its button and syncs: the product of that index among
    /// ButtonManager's, or none when there are fewer.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class LaunchCommand : IExternalCommand
    {
        private readonly int m_dwProductIndex;

        protected LaunchCommand(int dwProductIndex)
        {
            m_dwProductIndex = dwProductIndex;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            List<string> products = ButtonManager.Get().m_Products;
            string szSKU = m_dwProductIndex < products.Count ? products[m_dwProductIndex] : "";
            return FuzorApplication.m_pCommand.Execute(commandData, ref message, elements, szSKU);
        }
    }

    public class LaunchCommand0 : LaunchCommand { public LaunchCommand0() : base(0) { } }
    public class LaunchCommand1 : LaunchCommand { public LaunchCommand1() : base(1) { } }
    public class LaunchCommand2 : LaunchCommand { public LaunchCommand2() : base(2) { } }
    public class LaunchCommand3 : LaunchCommand { public LaunchCommand3() : base(3) { } }
}

/// <summary>
/// The add-in's ribbon panel. One viewer product gives one launch button; several give a pull-down
/// with a button each (four at most). Buttons exist only for the commands the add-in has. The
/// large images are left unset: the host's image type does not load here, so m_bIsIconsValid stays
/// false.
/// </summary>
public class ButtonManager
{
    private static ButtonManager m_pButtonManager = new ButtonManager();

    public RibbonItem m_pStartButton;
    public RibbonItem m_pStartButtonPullDown;
    public RibbonItem m_pCameraButton;
    public RibbonItem m_pEditSelectionButton;
    public RibbonItem m_pLinkFileButton;
    public RibbonItem m_pQRButton;
    public bool m_bIsIconsValid;
    public object m_plargeImageCameraOn;
    public object m_plargeImageEdit;
    public string m_szOriginalOpenedFilePath;
    public List<string> m_Products = new List<string>();

    public static ButtonManager Get()
    {
        return m_pButtonManager;
    }

    public void CreateRibbon(UIControlledApplication application)
    {
        string szAssembly = typeof(ButtonManager).Assembly.Location;
        m_Products = FindProducts();
        RibbonPanel pPanel = application.CreateRibbonPanel("Fuzor");
        if (m_Products.Count <= 1)
        {
            m_pStartButton = pPanel.AddItem(new PushButtonData("FuzorLaunch0", "Launch Fuzor", szAssembly, "Fuzor.LaunchCommand0") { ToolTip = "Starts Fuzor and synchronizes the project." });
        }
        else
        {
            PulldownButton pPullDown = (PulldownButton)pPanel.AddItem(new PulldownButtonData("FuzorLaunch", "Launch Fuzor"));
            for (int i = 0; i < m_Products.Count && i < 4; ++i)
            {
                pPullDown.AddPushButton(new PushButtonData("FuzorLaunch" + i, m_Products[i], szAssembly, "Fuzor.LaunchCommand" + i));
            }
            m_pStartButtonPullDown = pPullDown;
        }
        m_pLinkFileButton = pPanel.AddItem(new PushButtonData("FuzorLinkFiles", "Link Files", szAssembly, "Fuzor.LinkFileCommand") { AvailabilityClassName = "Fuzor.LinkFileCommandEnabler", ToolTip = "Chooses the linked files to synchronize." });
        m_pQRButton = pPanel.AddItem(new PushButtonData("FuzorQR", "QR Marker", szAssembly, "Fuzor.HoloLensQRCommand") { AvailabilityClassName = "Fuzor.HoloLensQRCommandEnabler", ToolTip = "Places QR markers." });
    }

    /// <summary>
    /// The launch button, or the pull-down of them, is enabled while no session runs.
    /// </summary>
    public void EnableStartButtons(bool bEnable)
    {
        if (m_pStartButton != null)
        {
            m_pStartButton.Enabled = bEnable;
        }
        if (m_pStartButtonPullDown != null)
        {
            m_pStartButtonPullDown.Enabled = bEnable;
        }
    }

    /// <summary>
    /// The subkeys of HKEY_CURRENT_USER\Software\Fuzor whose InstallLocation is set, in name order.
    /// </summary>
    public static List<string> FindProducts()
    {
        List<string> products = new List<string>();
        using (RegistryKey pKey = Registry.CurrentUser.OpenSubKey("Software\\Fuzor"))
        {
            if (pKey != null)
            {
                foreach (string szName in pKey.GetSubKeyNames())
                {
                    using (RegistryKey pProduct = pKey.OpenSubKey(szName))
                    {
                        if (!string.IsNullOrEmpty(pProduct.GetValue("InstallLocation") as string))
                        {
                            products.Add(szName);
                        }
                    }
                }
            }
        }
        products.Sort(StringComparer.Ordinal);
        return products;
    }
}
