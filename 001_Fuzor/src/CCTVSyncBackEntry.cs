/*
 * Turns a CCTV camera placed in Fuzor into a Revit family instance in the active document, inside
 * one transaction. Execute resolves the family symbol, checks the document, creates the instance
 * and copies its pitch, pan, focal length and name into named parameters. After commit it runs a
 * coordination review of the position. Only if that review passes does it queue a task that
 * deletes the CCTV on the Fuzor side. A null result from Execute means success, and any string is
 * the message to report. The describe and id getters read the same public fields, which the caller
 * fills before Execute.
 */
using System;
using Autodesk.Revit.DB;
using Fuzor;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using FuzorCS;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;


public class CCTVSyncBackEntry : SyncBackEntry
{
    /// <summary>
    /// Type 2 selects the FOV/dome parameter names in Execute and the "Dome" label in
    /// GetEntryDescription, and 1 is "Large". Any other value is "Regular". GetGroupId returns this
    /// value unchanged.
    /// </summary>
    public uint m_dwCCTVType;
    /// <summary>
    /// Zero means the entry is not tied to a document, so Execute skips the active-document check.
    /// </summary>
    public uint m_dwDocumentId;
    /// <summary>
    /// A new instance is created only when this is 0.
    /// </summary>
    public ulong m_qwCCTVId;
    public XYZ m_vPos;
    public float m_fFocalLength;
    public float m_fPitchAngle;
    public float m_fPanAngle;
    public int m_dwSymbolId;
    /// <summary>
    /// Starts at -1 (no Revit element yet) and gets the new instance's id once it is created.
    /// </summary>
    public int m_dwRevitElementId;
    /// <summary>
    /// Index sent with the Fuzor delete task once placement review passes. The constructor does not
    /// set it, so it defaults to 0.
    /// </summary>
    public uint m_dwFuzorIdx;
    public string m_sCCTVName;

    public CCTVSyncBackEntry()
        : base(SyncBackType.SyncBack_CCTV)
    {
        m_dwCCTVType = 0;
        m_dwDocumentId = 0;
        m_qwCCTVId = 0;
        m_vPos = null;
        m_fFocalLength = 0;
        m_fPitchAngle = 0.0F;
        m_fPanAngle = 0.0F;
        m_dwSymbolId = 0;
        m_dwRevitElementId = -1;
        m_sCCTVName = "";
    }

    public override string Execute()
    {
        bool bFovCCTV = (m_dwCCTVType == 2);

        // The symbol is looked up before the document check, so a missing symbol is reported
        // first.
        var cctvSymbol = SyncBackManager.Get().GetActiveDocument().GetElement(new ElementId(m_dwSymbolId)) as FamilySymbol;
        if (cctvSymbol == null)
        {
            return "Failed to find CCTV Symbol";
        }

        if ((m_dwDocumentId != 0) && (m_dwDocumentId != SyncBackManager.Get().GetDocumentId()))
        {
            return "Host object for this CCTV is not belong to the active document";
        }

        var transaction = new Transaction(SyncBackManager.Get().GetActiveDocument(), "Place CCTV");
        transaction.Start();

        FamilyInstance newInstance = null;
        if (m_qwCCTVId == 0)
        {
            try
            {
                // Revit requires a family symbol to be active before an instance of it can be
                // placed.
                if (!cctvSymbol.IsActive)
                {
                    cctvSymbol.Activate();
                }
                // Placed at m_vPos with no host element and no level, as a non-structural
                // instance.
                newInstance = SyncBackManager.Get().GetActiveDocument().Create.NewFamilyInstance(m_vPos, cctvSymbol, (Element)null, (Level)null, StructuralType.NonStructural);
            }
            catch (System.Exception ex)
            {
                // Rolling back discards the partly started placement so no empty or broken
                // instance is committed.
                transaction.RollBack();
                return "Failed to create CCTV instance";
            }

            if (newInstance == null)
            {
                transaction.RollBack();
                return "Failed to create CCTV instance";
            }

            // Recorded before the parameters are set, so GetElementId returns the new id even if a
            // parameter write fails.
            m_dwRevitElementId = newInstance.Id.IntegerValue;

            // Each parameter write has its own try, so a missing or read-only parameter neither
            // stops the others nor cancels the placement.
            try
            {
                string sTiltParam;
                if (bFovCCTV)
                {
                    sTiltParam = "FOV Tilt";
                }
                else
                {
                    sTiltParam = "FOV Camera Tilt";
                }
                
                var tiltParam = newInstance.get_Parameter(sTiltParam);
                
                if(tiltParam != null)
                {
                    tiltParam.Set(m_fPitchAngle);
                }
            }
            catch (System.Exception ex)
            {
            }

            try
            {
                string sRotParam;
                if (bFovCCTV)
                {
                    sRotParam = "FOV Pan";
                }
                else
                {
                    sRotParam = "FOV Camera Rotation";
                }
                
                var rotParam = newInstance.get_Parameter(sRotParam);

                if(rotParam != null)
                {
                    rotParam.Set(m_fPanAngle);
                }
            }
            catch (System.Exception ex)
            {
            }

            try
            {
                var focusParam = newInstance.get_Parameter("FOV Desired Focal Length");
                if(focusParam != null)
                {
                    focusParam.Set(m_fFocalLength);
                }
            }
            catch (System.Exception ex)
            {

            }

            try
            {
                var commentParam = newInstance.get_Parameter("Comments");
                if(commentParam != null)
                {
                    commentParam.Set(m_sCCTVName);
                }
            }
            catch (System.Exception ex)
            {

            }
        }

        // Commit comes before the review, so a failed review leaves the placed instance in the
        // model and only returns a warning.
        transaction.Commit();

        
        if(!SyncBackCommand.CoordinationReview(newInstance, m_vPos, null, false))
        {
            return "Did not place CCTV in desired position, please manually review the placement";
        }
       
        // Reached only after a successful review.
        FuzorTaskManager.Get().AddTask(new FuzorDeleteCCTVTask(m_dwFuzorIdx));

        return null;
    }

    public override string GetEntryName()
    {
        return "CCTV Placement";
    }

    public override string GetEntryDescription()
    {
        String sDescription = "";

        string cctvType;
        switch (m_dwCCTVType)
        {
            case 2:
                cctvType = "Dome";
                break;
            case 1:
                cctvType = "Large";
                break;
            default:
                cctvType = "Regular";
                break;
        }

        // Requires m_vPos to be set, or reading Z throws.
        double z = m_vPos.Z;
        double y = m_vPos.Y;
        double x = m_vPos.X;

        // Each coordinate is formatted to two decimals, e.g. x = 12.345 gives "x:12.35" (rounded
        // by the "0.00" format).
        sDescription += "Placed " + cctvType + " CCTV In Fuzor : " + " at x:" + x.ToString("0.00") +
            " ,y:" + y.ToString("0.00") + " ,z:" + z.ToString("0.00");

        return sDescription;
    }

    public override int GetEntryId()
    {
        return 0;
    }

    public override int GetElementId()
    {
        return m_dwRevitElementId;
    }

    public override int GetDocumentId()
    {
        return (int)m_dwDocumentId;
    }

    public override uint GetGroupId()
    {
        return m_dwCCTVType;
    }
}
