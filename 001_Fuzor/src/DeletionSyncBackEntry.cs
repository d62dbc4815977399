/*
 * Deletes one Revit element that was removed in Fuzor, inside its own transaction, and reports the
 * element's id and name for the sync-back list. A document id of 0 matches any active document.
 * Any other id must equal the manager's current document id.
 */
using System;
using Autodesk.Revit.DB;
using Fuzor;

public class DeletionSyncBackEntry : SyncBackEntry
{
    public uint m_dwDocumentId;
    public uint m_dwObjectId;

    public DeletionSyncBackEntry()
        :base(SyncBackType.SyncBack_Deletion)
    {
        m_dwDocumentId = 0;
        m_dwObjectId = 0;
    }

    public override string Execute()
    {
        uint dwDocId = SyncBackManager.Get().GetDocumentId();

        if((m_dwDocumentId != 0) && (m_dwDocumentId != dwDocId))
        {
            return "Element not in current active document";
        }

        var transaction = new Transaction(SyncBackManager.Get().GetActiveDocument(), "delete");
        transaction.Start();

        try
        {
            // A failing delete is caught, rolled back, and returned as a message rather than
            // thrown.
            SyncBackManager.Get().GetActiveDocument().Delete(new ElementId((int)m_dwObjectId));
        }
        catch (System.Exception ex)
        {
            transaction.RollBack();
			return "Cannot delete element " + m_dwObjectId;
        }

        transaction.Commit();
        // Marks the entry as done. Cast to int in GetElementId, uint.MaxValue becomes -1 under the
        // default unchecked conversion.
        m_dwObjectId = uint.MaxValue;
        return null;
    }

    public override string GetEntryName()
    {
        return "Deleted In Fuzor";
    }

    public override string GetEntryDescription()
    {
        // If the element is still present its name is added, e.g. "Deleted Element Id : 42 ,Name :
        // Wall".
        var rvtElement = SyncBackManager.Get().GetActiveDocument().GetElement(new ElementId((int)m_dwObjectId));
        if(rvtElement != null)
        {
            return "Deleted Element Id : " + m_dwObjectId + " ,Name : " + rvtElement.Name;
        }

        return "Deleted Element Id : " + m_dwObjectId;
    }

    public override int GetEntryId()
    {
        return 0;
    }

    public override int GetElementId()
    {
        uint dwDocId = SyncBackManager.Get().GetDocumentId();

        if ((m_dwDocumentId != 0) && (m_dwDocumentId != dwDocId))
        {
            // -1 signals that the element belongs to a different document than the active one.
            return -1;
        }

        return (int)m_dwObjectId;
    }

    public override int GetDocumentId()
    {
        return (int)m_dwDocumentId;
    }
}
