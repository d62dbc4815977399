/*
 * Builds a dialog that lists link documents with one row of controls each. Each row lets the user
 * choose whether to sync that link and whether it follows the host view or a chosen linked view.
 * The dialog also sets global export options through static Command setters. Handlers find a row
 * by matching the sender against the LinkComponent entries in m_LinkComponentList. Accept copies
 * each row's choices into LinkFileManager and notifies FuzorTaskManager when anything changed;
 * LinkFileCommand opens the dialog, or disconnects when the connection is stale.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Fuzor;
using ComboBox = System.Windows.Forms.ComboBox;

namespace Fuzor
{
    /// <summary>
    /// Checkbox that carries a document name; Accept uses m_sDocName as the key for every
    /// LinkFileManager read and write of its row.
    /// </summary>
    public class CheckBoxWithData : CheckBox
    {
        public string m_sDocName;
    }

    /// <summary>
    /// Groups the controls of one row; all are created here but placed and filled elsewhere, and
    /// m_pDocPath starts null.
    /// </summary>
    public class LinkComponent
    {
        public LinkComponent()
        {
            m_pSyncCheckBox = new CheckBoxWithData();
            m_pLinkFileText = new Label();
            m_pByHostViewCheckBox = new CheckBoxWithData();
            m_pByHostViewLabel = new Label();
            m_pByLinkedViewCheckBox = new CheckBoxWithData();
            m_pByLinkedViewLabel = new Label();
            m_pLinkEntryWrapper = new Label();
            m_pViewListBox = new ComboBox();
            m_pDocPath = null;
        }

        public CheckBoxWithData m_pSyncCheckBox;
        public Label m_pLinkFileText;
        public CheckBoxWithData m_pByHostViewCheckBox;
        public Label m_pByHostViewLabel;
        public CheckBoxWithData m_pByLinkedViewCheckBox;
        public Label m_pByLinkedViewLabel;
        public Label m_pLinkEntryWrapper;
        public ComboBox m_pViewListBox;
        public string m_pDocPath;
    }

    public partial class LinkFileForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// If Init throws, the finally block disposes the half-built form before the exception
        /// propagates, so a caller never receives a partially initialised form.
        /// </summary>
        public LinkFileForm(UIApplication pUIApp_, bool bAllowChangeViewOverride)
        {
            bool bSuccess = false;
            try
            {
                m_pUIApp = pUIApp_;
                m_bCurAllSelectionState = false;
                m_bAllowChangeViewOverride = bAllowChangeViewOverride;
                m_LinkComponentList = new ArrayList();

                Init();
                bSuccess = true;
            }
            finally
            {
                if (bSuccess == false)
                    Dispose(true);
            }
        }

        /// <summary>
        /// The by-linked and by-host boxes are enabled only when the sync box is itself enabled and
        /// checked and view override is allowed; the view list also needs the by-linked box
        /// checked. LinkFileCommand passes false for the override flag, so under that command this
        /// handler disables all three.
        /// </summary>
        void OnSyncCheckBoxChanged(object sender, EventArgs e)
        {
            CheckBox cb = (CheckBox)sender;

            foreach (LinkComponent lc in m_LinkComponentList)
            {
                CheckBoxWithData cbwd = lc.m_pSyncCheckBox;
                if (cb == cbwd)
                {
                    lc.m_pByLinkedViewCheckBox.Enabled = cbwd.Enabled && lc.m_pSyncCheckBox.Checked && m_bAllowChangeViewOverride;
                    lc.m_pByHostViewCheckBox.Enabled = cbwd.Enabled && lc.m_pSyncCheckBox.Checked && m_bAllowChangeViewOverride;
                    lc.m_pViewListBox.Enabled = m_bAllowChangeViewOverride && lc.m_pSyncCheckBox.Checked && lc.m_pByLinkedViewCheckBox.Checked;
                    break;
                }
            }
        }

        /// <summary>
        /// Keeps the two view-source boxes opposite, so checking either unchecks the other; the
        /// view list is enabled exactly when by-linked is checked.
        /// </summary>
        void OnVGCheckBoxChanged(object sender, EventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            foreach (LinkComponent lc in m_LinkComponentList)
            {
                CheckBoxWithData cb1 = lc.m_pByHostViewCheckBox;
                if (cb == cb1)
                {
                    lc.m_pByLinkedViewCheckBox.Checked = (cb1.Checked == true) ? false : true;
                    lc.m_pViewListBox.Enabled = (lc.m_pByHostViewCheckBox.Checked) ? false : true;
                    break;
                }

                CheckBoxWithData cb2 = lc.m_pByLinkedViewCheckBox;
                if (cb == cb2)
                {
                    lc.m_pByHostViewCheckBox.Checked = (cb2.Checked == true) ? false : true;
                    lc.m_pViewListBox.Enabled = (lc.m_pByLinkedViewCheckBox.Checked) ? true : false;
                    break;
                }
            }
        }

        /// <summary>
        /// Writes to Command at once; Cancel only closes the form and does not restore the previous
        /// value.
        /// </summary>
        void OnFullExportCheckBoxChanged(object sender, EventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            Command.m_bExportFullGeometry = cb.Checked;
        }

        /// <summary>
        /// Like the full-export box, this setting takes effect immediately and is not undone by
        /// Cancel.
        /// </summary>
        void OnSyncOverSavedViewsCheckBoxChanged(object sender, EventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            Command.m_bSyncOverSavedViews = cb.Checked;
        }

        void OnSyncOverLinesCheckBoxChanged(object sender, EventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            Command.m_bSyncOverLines = cb.Checked;
        }

        /// <summary>
        /// Index 0 gives Coarse and 1 Medium; any other index, including -1 when nothing is
        /// selected, gives Fine.
        /// </summary>
        void DetailLevelComboChanged(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            int index = cb.SelectedIndex;

            switch (index)
            {
                case 0:
                    Command.SetDetailLevel(ViewDetailLevel.Coarse);
                    break;
                case 1:
                    Command.SetDetailLevel(ViewDetailLevel.Medium);
                    break;
                default:
                    Command.SetDetailLevel(ViewDetailLevel.Fine);
                    break;
            }
        }

        /// <summary>
        /// Index 1 gives Site; 0, -1 and any other index give Shared.
        /// </summary>
        void ProjectCoordinateComboChanged(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            int index = cb.SelectedIndex;

            switch (index)
            {
                case 0:
                    Command.SetProjectCoordinates(ProjectCoordinates.Shared);
                    break;
                case 1:
                    Command.SetProjectCoordinates(ProjectCoordinates.Site);
                    break;
                default:
                    Command.SetProjectCoordinates(ProjectCoordinates.Shared);
                    break;
            }
        }

        /// <summary>
        /// Flips a stored flag rather than reading the boxes, so the first click checks every
        /// enabled sync box and the next unchecks them, while disabled rows keep their state. The
        /// flag flips even when no row is enabled.
        /// </summary>
        void SelectAll(object sender, EventArgs e)
        {
            m_bCurAllSelectionState = (m_bCurAllSelectionState == true) ? false : true;

            for (int iIndex = 0; iIndex < m_LinkComponentList.Count; iIndex++)
            {
                LinkComponent lc = (LinkComponent)m_LinkComponentList[iIndex];
                CheckBoxWithData cbwd = lc.m_pSyncCheckBox;
                if (cbwd != null && cbwd.Enabled)
                {
                    lc.m_pSyncCheckBox.Checked = m_bCurAllSelectionState;
                }
            }
        }

        /// <summary>
        /// Sync status, view override and view name are each written only where they differ from
        /// what LinkFileManager holds, and bSetStatus records whether any write happened. The form
        /// closes either way.
        /// </summary>
        void Accept(object sender, EventArgs e)
        {
            bool bSetStatus = false;

            for (int iIndex = 0; iIndex < m_LinkComponentList.Count; iIndex++)
            {
                LinkComponent lc = (LinkComponent)m_LinkComponentList[iIndex];

                if (LinkFileManager.Get().GetStatus(lc.m_pSyncCheckBox.m_sDocName) != lc.m_pSyncCheckBox.Checked)
                {
                    LinkFileManager.Get().SetStatus(lc.m_pSyncCheckBox.m_sDocName, lc.m_pSyncCheckBox.Checked);
                    bSetStatus = true;
                }
                if (LinkFileManager.Get().GetVGOverride(lc.m_pSyncCheckBox.m_sDocName) != lc.m_pByHostViewCheckBox.Checked)
                {
                    LinkFileManager.Get().SetVGOverride(lc.m_pSyncCheckBox.m_sDocName, lc.m_pByHostViewCheckBox.Checked);
                    bSetStatus = true;
                }
                if (LinkFileManager.Get().GetSyncViewName(lc.m_pSyncCheckBox.m_sDocName) != lc.m_pViewListBox.Text)
                {
                    // The view name is stored under the document name, which the sync reads it by.
                    string key = lc.m_pSyncCheckBox.m_sDocName;
                    LinkFileManager.Get().SetSyncViewName(key, lc.m_pViewListBox.Text);
                    bSetStatus = true;
                }
            }

            // LinkFormAccept is called once, after every row is written, and only when at least
            // one value changed and a task manager exists.
            if (bSetStatus && FuzorTaskManager.Get() != null)
            {
                FuzorTaskManager.Get().LinkFormAccept();
            }

            Close();
        }

        /// <summary>
        /// Leaves LinkFileManager as it was; only the global options already set by the checkbox
        /// and combo handlers stay changed.
        /// </summary>
        void Cancel(object sender, EventArgs e)
        {
            Close();
        }

        private ArrayList m_LinkComponentList;
        private System.Windows.Forms.Label m_DescLabel;
        private System.Windows.Forms.Button m_SelectAllButton;
        private System.Windows.Forms.Button m_OKButton;
        private System.Windows.Forms.Button m_cancelButton;
        private CheckBox m_DoFullExport;
        private CheckBox m_SyncOverSavedViews;
        private CheckBox m_SyncOverLines;
        private System.Windows.Forms.Label m_DetailLevelLabel;
        private ComboBox m_DetailLevelCombo;
        private System.Windows.Forms.Label m_ProjectCoordinatesLabel;
        private ComboBox m_ProjectCoordinatesCombo;
        private UIApplication m_pUIApp;
        /// <summary>
        /// Starts false, so the first Select All click checks the boxes.
        /// </summary>
        private bool m_bCurAllSelectionState;
        private bool m_bAllowChangeViewOverride;
    }
}

namespace Fuzor
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class LinkFileCommand : IExternalCommand
    {
        /// <summary>
        /// When Fuzor is not running but the task manager still reports a connection, the command
        /// only clears the flag and disconnects, without showing the form. Otherwise it initialises
        /// LinkFileManager for this application and shows the dialog with view override disabled.
        /// It returns Cancelled if CheckEducationalSizes fails.
        /// </summary>
        public virtual Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            if (FuzorTaskManager.IsFuzorRunning() == false && FuzorTaskManager.Get() != null && FuzorTaskManager.Get().m_bIsConnected == true)
            {
                // The flag is cleared before DisConnect runs, so it reads false even if DisConnect
                // throws.
                FuzorTaskManager.Get().m_bIsConnected = false;
                FuzorTaskManager.Get().DisConnect();
            }
            else
            {
                UIApplication uiApp = commandData.Application;
                LinkFileManager.StaticInit(uiApp);

                if (LinkFileManager.Get().CheckEducationalSizes(uiApp) == true)
                {
                    LinkFileForm lf = new LinkFileForm(uiApp, false);
                    // ShowDialog blocks until Accept or Cancel closes the form; the form is then
                    // disposed explicitly, since a form shown modally is not disposed when it
                    // closes.
                    lf.ShowDialog();
                    lf.Dispose();
                }
                else
                {
                    return Result.Cancelled;
                }
            }

            return Result.Succeeded;
        }
    }

    public class LinkFileCommandEnabler : IExternalCommandAvailability
    {
        /// <summary>
        /// The command is available whenever a task manager instance exists, regardless of
        /// connection state or the current selection.
        /// </summary>
        public bool IsCommandAvailable(UIApplication uiapp, CategorySet catSet)
        {
            return FuzorTaskManager.Get() != null;
        }
    }
}
