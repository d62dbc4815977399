/*
 * Replays one family placement, recorded outside Revit, into the active Revit document, then
 * reports the outcome through queued tasks. Execute first settles the symbol id. When the entry is
 * flagged as a mismatch, it looks the symbol up by family and type name, and loads a cached .rfa
 * file if the family is absent. It then tries three strategies in order, each in its own
 * transaction and each judged by SyncBackCommand.CoordinationReview: a hosted instance at the
 * origin that TryPlaceInstance turns and moves, a copy of the nearest existing instance of the
 * symbol, and a face-based instance on a host face found by FindFace. An instance that fails the
 * review is deleted before the next strategy starts. Each return goes through TryResolveExecute,
 * which queues follow-up tasks on success, or an annotation on failure.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.DB.Structure;
using System.Collections;

/// <summary>
/// Holds the data for one placement. Execute also writes results back into it: the resolved symbol
/// id, the lighting flag and the placed element id, which GetGroupId, GetElementId and
/// TryResolveExecute read afterwards.
/// </summary>
public class FamilyPlacementSyncBackEntry : SyncBackEntry
{
	/// <summary>
	/// The position, facing and host-normal vectors start null, so they must be set before Execute
	/// or GetEntryDescription runs. An element id of -1 stands until a placement passes review.
	/// </summary>
	public FamilyPlacementSyncBackEntry()
        : base(SyncBackType.SyncBackTypeFamilyPlacement)
    {
        m_dwDocumentId = 0;
        m_dwRevitSymbolId = 0;
        m_dwHostDocId = 0;
        m_dwHostObjId = 0;
        m_vObjPos = null;
        m_vObjFacing = null;
        m_vObjHostNormal = null;
        m_dwRevitElementId = -1;
        m_qwFuzorTokenId = 0;

        m_bIsMismatch = false;
        m_szFamilyName = "";
        m_szSymbolName = "";
        m_bIsLighting = false;
		m_bIsMirrored = false;
    }

    public UInt32 m_dwDocumentId;
    /// <summary>
    /// Signed Revit id of the FamilySymbol to place. The name lookup in Execute may overwrite it,
    /// and GetGroupId returns it as UInt32.
    /// </summary>
    public Int32 m_dwRevitSymbolId;
    public UInt32 m_dwHostDocId;
    /// <summary>
    /// Id of the host element in the active document, converted to int when looked up.
    /// </summary>
    public UInt32 m_dwHostObjId;
    public XYZ m_vObjPos;
    /// <summary>
    /// Wanted forward direction, compared against SyncBackCommand.GetFwdFromTransform while
    /// rotating.
    /// </summary>
    public XYZ m_vObjFacing;
    /// <summary>
    /// Host surface normal, used to pick the host face, derive the reference direction and build
    /// the mirror plane.
    /// </summary>
    public XYZ m_vObjHostNormal;
    public Int32 m_dwRevitElementId;
    /// <summary>
    /// Zero means no associated object, and TryResolveExecute then queues neither the link task nor
    /// the mesh delete task.
    /// </summary>
    public UInt64 m_qwFuzorTokenId;
    /// <summary>
    /// When set, Execute resolves the symbol by m_szFamilyName and m_szSymbolName instead of
    /// trusting m_dwRevitSymbolId.
    /// </summary>
    public bool m_bIsMismatch;
    public string m_szFamilyName;
    public string m_szSymbolName;
    /// <summary>
    /// Recomputed from the symbol's category in Execute, then read by TryResolveExecute.
    /// </summary>
    public bool m_bIsLighting;
    public bool m_bIsMirrored;

    public override string Execute()
    {
        // A zero host document id means no constraint. Any other value must equal the active
        // document's id, or the entry fails before the model is touched.
        if (m_dwHostDocId != 0 && m_dwHostDocId != Fuzor.SyncBackManager.Get().GetDocumentId())
        {
            return TryResolveExecute("Placed element is not hosted by active document");
        }

        if(m_bIsMismatch)
        {
            // Scans every Family in the active document and stops at the first one whose name
            // compares equal, using culture-sensitive CompareTo.
            FilteredElementCollector pFc = new FilteredElementCollector(Fuzor.SyncBackManager.Get().GetActiveDocument());
            
            pFc.OfClass(typeof(Family));
            IEnumerator pFamilyEnum = pFc.GetEnumerator();
            bool bFindTargetFamily = false;
            while (pFamilyEnum.MoveNext())
            {
                Family pFamily = pFamilyEnum.Current as Family;
                if (pFamily.Name.CompareTo(m_szFamilyName) == 0)
                {
                    bFindTargetFamily = true;
                    bool IsFind = false;
                    foreach (FamilySymbol pSymbol in pFamily.Symbols)
                    {
                        if (pSymbol.Name.CompareTo(m_szSymbolName) == 0)
                        {
                            m_dwRevitSymbolId = pSymbol.Id.IntegerValue;
                            IsFind = true;
                            break;
                        }
                    }
                    // No type with the wanted name exists, so the first symbol in enumeration
                    // order is taken instead.
                    if (!IsFind)
                    {
                        foreach (FamilySymbol pSymbol in pFamily.Symbols)
                        {
                            m_dwRevitSymbolId = pSymbol.Id.IntegerValue;
                            break;
                        }
                    }
                    break;
                }
            }

            // The family is absent, so the code tries a cached file named after the family. If
            // that file does not exist, m_dwRevitSymbolId keeps its incoming value and placement
            // goes on with it.
            if(!bFindTargetFamily)
            {
                String szTargetFamilyPath = FuzorTaskManager.Get().GetFuzorCachedDataPath();
                // Plain concatenation, so the cached data path must already end with a directory
                // separator.
                szTargetFamilyPath += m_szFamilyName + ".rfa";
                if (File.Exists(szTargetFamilyPath))
                {
                    // LoadFamily needs an open transaction. The commit runs whether or not the
                    // load succeeded.
                    Transaction pLoadTransFamily = new Transaction(Fuzor.SyncBackManager.Get().GetActiveDocument(), "Load Family");
                    pLoadTransFamily.Start();
                    Family pLoadedFamily;
                    if (Fuzor.SyncBackManager.Get().GetActiveDocument().LoadFamily(szTargetFamilyPath, out pLoadedFamily))
                    {
                        bool bFindTargetFamilySymbol = false;

                        foreach (FamilySymbol pSymbol in pLoadedFamily.Symbols)
                        {
                            if(pSymbol.Name.CompareTo(m_szSymbolName) == 0 )
                            {
                                m_dwRevitSymbolId = pSymbol.Id.IntegerValue;
                                bFindTargetFamilySymbol = true;
                                break;
                            }
                        }

                        if(!bFindTargetFamilySymbol)
                        {
                            foreach (FamilySymbol pSymbol in pLoadedFamily.Symbols)
                            {
                                m_dwRevitSymbolId = pSymbol.Id.IntegerValue;
                                break;
                            }
                        }
                    }
                    pLoadTransFamily.Commit();
                }
            }
                
        }
        // First strategy: create an instance at the origin against the host and level, then turn
        // and move it into place.
        Transaction pTrans = new Transaction(Fuzor.SyncBackManager.Get().GetActiveDocument(), "Place Family");
        pTrans.Start();
        FamilyInstance pFamilyInstance = null;
        FamilySymbol pSymb = null;
        
        Element pEle = null;
        Autodesk.Revit.DB.Level pLevel = null;
        string szReport = "";
        try
        {
            pSymb = Fuzor.SyncBackManager.Get().GetActiveDocument().GetElement(new ElementId(m_dwRevitSymbolId)) as FamilySymbol;

            pEle = Fuzor.SyncBackManager.Get().GetActiveDocument().GetElement(new ElementId((int)m_dwHostObjId));

            if (pEle != null)
            {
                // The level comes from the host element's LevelId. When there is no host, both the
                // element and the level stay null.
                pLevel = Fuzor.SyncBackManager.Get().GetActiveDocument().GetElement(pEle.LevelId) as Level;
            }
            else
            {
                pLevel = null;
            }
           

            // The host exists but has no level. A one-level-based hosted family cannot be placed
            // on it. Any other family gets the level whose elevation lies nearest the target Z.
            if (pEle !=null && pLevel == null)
            {
                if (pSymb != null && pSymb.Family != null && pSymb.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
                {
                    pTrans.RollBack();
                    return TryResolveExecute(pSymb.Family.Name + " is level based while host element does not contain any level info");
                }

                FilteredElementCollector pFilterLevel = new FilteredElementCollector(Fuzor.SyncBackManager.Get().GetActiveDocument());
                pFilterLevel.OfClass(typeof(Level));

                IEnumerator pLevels = pFilterLevel.GetEnumerator();
                // The large starting distance lets the first level win. Example: levels at 0 and
                // 10 with target Z 7 give distances 7 and 3, so the level at 10 is chosen.
                double dDistance = 999999;
                while (pLevels.MoveNext())
                {
                    Level pTempLevel = pLevels.Current as Level;
                    if (Math.Abs(pTempLevel.ProjectElevation - m_vObjPos.Z) < dDistance)
                    {
                        dDistance = Math.Abs(pTempLevel.ProjectElevation - m_vObjPos.Z);
                        pLevel = pTempLevel;
                    }
                }
            }

            // A null symbol means the id does not resolve in the active document, so the attempt
            // ends here.
            if (pSymb == null)
            {
                pTrans.RollBack();
                return TryResolveExecute("Failed loading family - Placement appears from another linked file!");
            }

            m_bIsLighting = pSymb.Category.Id.IntegerValue == (int)BuiltInCategory.OST_LightingFixtures;

            szReport = szReport + "[" + pSymb.Family.Name + " - " + pSymb.Name + "] ";

            // The instance is created at the origin. TryPlaceInstance moves it to m_vObjPos
            // afterwards.
            XYZ vOrigin = new XYZ(0, 0, 0);

            try
            {
                pFamilyInstance = Fuzor.SyncBackManager.Get().GetActiveDocument().Create.NewFamilyInstance(vOrigin, pSymb, pEle, pLevel, StructuralType.NonStructural);      
            }
            catch (System.Exception)
            {
                pTrans.RollBack();
                return TryResolveExecute("Failed creating instance from " + szReport);
            }
            
            if (pFamilyInstance == null)
            {
                pTrans.RollBack();
                return TryResolveExecute("Failed creating instance from " + szReport);
            }

            try
            {
                // Uses the symbol's created phase if it has one, otherwise the id from
                // Module1.GetExistingPhaseId. Failures here are ignored so that placement can go
                // on.
                if(pSymb.CreatedPhaseId != null && pSymb.CreatedPhaseId != ElementId.InvalidElementId)
                {
                    pFamilyInstance.CreatedPhaseId = pSymb.CreatedPhaseId;
                }
                else
                {
                    pFamilyInstance.CreatedPhaseId = new ElementId(Module1.GetExistingPhaseId());
                }
            }
            catch (System.Exception)
            {
            }

            // Passing false makes TryPlaceInstance rotate the instance to m_vObjFacing. A non-null
            // result is an error message and undoes the whole transaction.
            string szPlaceResult = TryPlaceInstance(ref pFamilyInstance,false);
            if (szPlaceResult != null)
            {
                pTrans.RollBack();
                return TryResolveExecute(szPlaceResult);
            }
        }
        catch (System.Exception)
        {
            Debug.Print("ExceptioN!\n");  
            pTrans.RollBack();
            return TryResolveExecute(szReport + "Cannot place correctly in Revit, please manually fix the placement");
        }

        // The commit comes before the review, so a rejected instance has to be removed in a
        // separate transaction.
        pTrans.Commit();
        if (Fuzor.SyncBackCommand.CoordinationReview(pFamilyInstance, m_vObjPos, m_vObjFacing, m_bIsMirrored))
        {
            // The element id is recorded before TryResolveExecute, which passes it to the link
            // task.
            m_dwRevitElementId = pFamilyInstance.Id.IntegerValue;
            return TryResolveExecute(null);
        }

        pTrans = new Transaction(Fuzor.SyncBackManager.Get().GetActiveDocument(), "Place Family");
        pTrans.Start();
        try
        {
            // An exception during deletion is swallowed, and the next strategy still runs.
            Fuzor.SyncBackManager.Get().GetActiveDocument().Delete(new ElementId(pFamilyInstance.Id.IntegerValue));
        }
        catch (System.Exception)
        {
        }
        pFamilyInstance = null;
        // The deletion is committed on its own, so a copy that fails below cannot bring the
        // rejected instance back.
        pTrans.Commit();
        pTrans = new Transaction(Fuzor.SyncBackManager.Get().GetActiveDocument(), "Place Family");
        pTrans.Start();

        // Second strategy: find the existing instance of the same symbol whose origin lies nearest
        // the target.
        FamilyInstanceFilter pInstanceFilter = new FamilyInstanceFilter(Fuzor.SyncBackManager.Get().GetActiveDocument(), new ElementId(m_dwRevitSymbolId));

        FilteredElementCollector pInstanceFc = new FilteredElementCollector(Fuzor.SyncBackManager.Get().GetActiveDocument());
        double dNearestDistance = 99999999;
        FamilyInstance pMatchedFamilyInstance = null;
        IEnumerator pEnum = pInstanceFc.WherePasses(pInstanceFilter).ToElements().GetEnumerator();
        while (pEnum.MoveNext())
        {
            FamilyInstance pInstance = pEnum.Current as FamilyInstance;
            if (pInstance != null)
            {
                double dDist = pInstance.GetTransform().Origin.DistanceTo(m_vObjPos);
                if (dDist < dNearestDistance)
                {
                    dNearestDistance = dDist;
                    pMatchedFamilyInstance = pInstance;
                }
            }
        }

        if (pMatchedFamilyInstance != null)
        {
            // The offset that brings the copy's origin onto the target. Example: an instance at
            // (1,2,0) with target (4,2,0) gives (3,0,0).
            XYZ vDiff = m_vObjPos - pMatchedFamilyInstance.GetTransform().Origin;
            IEnumerator<ElementId> pCopiedIds = Autodesk.Revit.DB.ElementTransformUtils.CopyElement(Fuzor.SyncBackManager.Get().GetActiveDocument(), pMatchedFamilyInstance.Id, vDiff).
                GetEnumerator();
            // The first copied id that resolves to a FamilyInstance becomes the candidate.
            while (pCopiedIds.MoveNext())
            {
                ElementId id = pCopiedIds.Current;
                pFamilyInstance = Fuzor.SyncBackManager.Get().GetActiveDocument().GetElement(id) as FamilyInstance;
                if (pFamilyInstance != null)
                {
                    break;
                }
            }
        }

        if (pFamilyInstance != null)
        {
            // Rotation is skipped because the copy keeps the source instance's orientation.
            string szResult = TryPlaceInstance(ref pFamilyInstance, true);
            if (szResult != null)
            {
                pTrans.RollBack();
                return TryResolveExecute(szResult);
            }

            pTrans.Commit();

            // The facing argument is null here, in line with the skipped rotation.
            if (Fuzor.SyncBackCommand.CoordinationReview(pFamilyInstance, m_vObjPos, null, m_bIsMirrored))
            {
                m_dwRevitElementId = pFamilyInstance.Id.IntegerValue;
                return TryResolveExecute(null);
            }
        }
        else
        {
            // With nothing to copy, this ends the copy's empty transaction.
            pTrans.Commit();
        }

        pTrans = new Transaction(Fuzor.SyncBackManager.Get().GetActiveDocument(), "Place Family");
        pTrans.Start();
        try
        {
            Fuzor.SyncBackManager.Get().GetActiveDocument().Delete(new ElementId(pFamilyInstance.Id.IntegerValue));
        }
        catch (System.Exception)
        {
        }
        pFamilyInstance = null;
        // As above, the deletion is committed before the face placement, which may roll back.
        pTrans.Commit();
        pTrans = new Transaction(Fuzor.SyncBackManager.Get().GetActiveDocument(), "Place Family");
        // Third strategy: face-based placement on the host element.
        pTrans.Start();


        ///// FACE PLACEMENT ////

		if (pEle == null)
		{
			pTrans.RollBack();
			return TryResolveExecute(szReport + "Cannot place correctly in Revit, please manually fix the placement");
		}


        Face targetFace = null;
        // ComputeReferences is set so that the faces returned carry references, which
        // NewFamilyInstance needs for face-based placement.
        foreach (GeometryObject pGeo in pEle.get_Geometry(new Options() { ComputeReferences = true }))
        {
            targetFace = FindFace(pGeo);
            if (targetFace != null)
            {
                break;
            }
        }   

        if (targetFace == null)
        {
            pTrans.RollBack();
            return TryResolveExecute(szReport + "Cannot place correctly in Revit, please manually fix the placement");
        }

        
        XYZ vRefDir;

        // A near-horizontal normal (|Z| < 0.01, wall-like) uses world Z, which is perpendicular to
        // it. Otherwise the direction is normal × X. Example: a normal of (0,0,1) gives (0,1,0).
        if (Math.Abs(m_vObjHostNormal.Z) < 0.01)
        {
            vRefDir = XYZ.BasisZ;
        }
        else
        {
            vRefDir = m_vObjHostNormal.CrossProduct(XYZ.BasisX);
        }


        try
        {
            pFamilyInstance = Fuzor.SyncBackManager.Get().GetActiveDocument().Create.NewFamilyInstance(targetFace, m_vObjPos, vRefDir, pSymb);

            if (pFamilyInstance != null)
            {
                try
                {
                    if (pSymb.CreatedPhaseId != null && pSymb.CreatedPhaseId != ElementId.InvalidElementId)
                    {
                        pFamilyInstance.CreatedPhaseId = pSymb.CreatedPhaseId;
                    }
                    else
                    {
                        pFamilyInstance.CreatedPhaseId = new ElementId(Module1.GetExistingPhaseId());
                    }
                }
                catch (System.Exception)
                {
                }

                // Rotation is skipped because the face and vRefDir already set the orientation.
                string szPlaceResult2 = TryPlaceInstance(ref pFamilyInstance, true);
                if (szPlaceResult2 != null)
                {
                    pTrans.RollBack();
                    return TryResolveExecute(szPlaceResult2);
                }
            }
            else
            {
                pTrans.RollBack();
                return TryResolveExecute(szReport + "Cannot place correctly in Revit, please manually fix the placement");
            }
        }
        catch (System.Exception)
        {
            
            pTrans.RollBack();
            return TryResolveExecute(szReport + "Cannot place correctly in Revit, please manually fix the placement");
        }
        
        
        
        // If the commit rolls back or errors, the face placement is retried once without
        // TryPlaceInstance. The result of that retry's commit is not checked.
        TransactionStatus ret = pTrans.Commit();
        if (ret == TransactionStatus.RolledBack || ret == TransactionStatus.Error)
        {
            pTrans = new Transaction(Fuzor.SyncBackManager.Get().GetActiveDocument(), "Place Family");
            pTrans.Start();
            try
            {
                pFamilyInstance = Fuzor.SyncBackManager.Get().GetActiveDocument().Create.NewFamilyInstance(targetFace, m_vObjPos, vRefDir, pSymb);

                if (pFamilyInstance != null)
                {
                    try
                    {
                        if (pSymb.CreatedPhaseId != null && pSymb.CreatedPhaseId != ElementId.InvalidElementId)
                        {
                            pFamilyInstance.CreatedPhaseId = pSymb.CreatedPhaseId;
                        }
                        else
                        {
                            pFamilyInstance.CreatedPhaseId = new ElementId(Module1.GetExistingPhaseId());
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            catch (System.Exception)
            {
                
            }
            pTrans.Commit();
        }
        
        // Final review. An instance that fails it is deleted, and the entry fails.
        if (Fuzor.SyncBackCommand.CoordinationReview(pFamilyInstance, m_vObjPos, m_vObjFacing, m_bIsMirrored))
        {
            m_dwRevitElementId = pFamilyInstance.Id.IntegerValue;
            return TryResolveExecute(null);
        }
        else
        {
            pTrans = new Transaction(Fuzor.SyncBackManager.Get().GetActiveDocument(), "Delete");
            pTrans.Start();
            try
            {
                Fuzor.SyncBackManager.Get().GetActiveDocument().Delete(new ElementId(pFamilyInstance.Id.IntegerValue));
            }
            catch (System.Exception)
            {
            }
            pTrans.Commit();
            return TryResolveExecute(szReport + "Cannot place correctly in Revit, please manually fix the placement");
        }
    }

    public override string GetEntryName()
    {
        return "Family Placement";
    }

    /// <summary>
    /// Prefers the names of the live symbol, falls back to the stored names, and leaves the label
    /// empty if neither is available or a lookup throws.
    /// </summary>
    public override string GetEntryDescription()
    {
        string szDesc = "";

        try
        {
            FamilySymbol pSymb = Fuzor.SyncBackManager.Get().GetActiveDocument().GetElement(new ElementId(m_dwRevitSymbolId)) as FamilySymbol;
            if( pSymb != null )
            {
                szDesc = szDesc + pSymb.Family.Name + " - " + pSymb.Name;
            }
            else
            {
                if(!string.IsNullOrEmpty(m_szFamilyName) && !string.IsNullOrEmpty(m_szSymbolName) )
                {
                    szDesc = szDesc + m_szFamilyName + " - " + m_szSymbolName;
                }
            }
        }
        catch (System.Exception)
        {
        }
        

        // m_vObjPos is read outside the try block, so it must be set. Coordinates use the format
        // "0.00", so 1.5 prints as "1.50", with the current culture's decimal separator.
        Double dPosZ = m_vObjPos.Z;
        Double dPosY = m_vObjPos.Y;
        Double dPosX = m_vObjPos.X;

        return "Place Family : ( " + szDesc + " ) ," 
            + "at x: " + dPosX.ToString("0.00") + " ,y: " + dPosY.ToString("0.00") + " ,z: " + dPosZ.ToString("0.00");
    }

    /// <summary>
    /// Returns null on success or an error message. It turns the instance about a vertical axis
    /// until its facing is within 0.01 rad of m_vObjFacing, translates it onto m_vObjPos if it lies
    /// more than 0.1 away, and mirrors it if the rotation ends stuck near π. Because the parameter
    /// is ref, the caller receives the mirrored replacement.
    /// </summary>
    public String TryPlaceInstance(ref FamilyInstance pCreatedInstance, bool bIgnoreRotation)
    {
        pCreatedInstance.Location.Move(new XYZ(0, 0, 0));
        BoundingBoxXYZ pBoundingBox = pCreatedInstance.get_BoundingBox(null);
        bool bReverse = false;

        if (pBoundingBox != null && bIgnoreRotation == false)
        {
            XYZ vZeroPoint = new XYZ(0, 0, 0);
            XYZ vUpDir = new XYZ(0, 0, 1);
            LocationPoint pPoint = pCreatedInstance.Location as LocationPoint;
            if (pPoint != null)
            {
                vZeroPoint = pPoint.Point;
                vUpDir = new XYZ(0, 0, 1);
            }

            // The axis passes through the instance's location point, or through the world origin
            // if the location is not a point.
            Line pAxisLine = Line.CreateUnbound(vZeroPoint, vUpDir);
            
            
            int iLoopCount = 0;

            XYZ vCurFacing = Fuzor.SyncBackCommand.GetFwdFromTransform(pCreatedInstance, m_bIsMirrored);
            // AngleTo returns an unsigned angle between 0 and π, so the direction of rotation is
            // chosen separately.
            double dRotationRad = m_vObjFacing.AngleTo(vCurFacing);
            if (Math.Abs(dRotationRad) >= 0.01)
            {
                do
                {
                    // Example: a target of (1,0,0) with current facing (0,1,0) gives a
                    // cross-product Z of 1, so the angle becomes −π/2, which brings (0,1,0) to
                    // (1,0,0).
                    if (m_vObjFacing.CrossProduct(vCurFacing).Z > 0)
                    {
                        dRotationRad = -dRotationRad;
                    }
                    pCreatedInstance.Location.Rotate(pAxisLine, dRotationRad);
                    // Post-increment: the loop breaks after the twelfth rotation.
                    if (iLoopCount++ > 10)
                    {
                        // If the loop gives up with the last angle within 0.01 of π, the instance
                        // is taken to face backwards and is mirrored below instead of rotated.
                        if (Math.Abs(Math.Abs(dRotationRad) - Math.PI) < 0.01)
                        {
                            bReverse = true;
                        }
                        break;
                    }
                    vCurFacing = Fuzor.SyncBackCommand.GetFwdFromTransform(pCreatedInstance, m_bIsMirrored);
                    dRotationRad = m_vObjFacing.AngleTo(vCurFacing);
                } while (Math.Abs(dRotationRad) >= 0.01);
            }
        }

        XYZ vFinalOrigin = pCreatedInstance.GetTransform().Origin;

        if (m_vObjPos.DistanceTo(vFinalOrigin) > 0.1)
        {
            pCreatedInstance.Location.Move(new XYZ(0, 0, 0));
        }

        XYZ vCurOrigin = pCreatedInstance.GetTransform().Origin;
        if (m_vObjPos.DistanceTo(vCurOrigin) > 0.1)
        {
            // The translation from the current origin to the target. If Move returns false, the
            // message is returned and the caller rolls back.
            XYZ transPos = m_vObjPos - vCurOrigin;
            if (!pCreatedInstance.Location.Move(transPos))
            {
                return "Failed move placed element to desire position";
            }
        }

        if (bReverse)
        {
            // Records the ids of existing instances of this symbol, so that the instance produced
            // by mirroring can be recognised afterwards as the one not in this set.
            HashSet<Int32> pExistingGroupSet = new HashSet<Int32>();
            {
                FamilyInstanceFilter pInstanceFilter = new FamilyInstanceFilter(Fuzor.SyncBackManager.Get().GetActiveDocument(), new ElementId(m_dwRevitSymbolId));
                
                FilteredElementCollector pFc = new FilteredElementCollector(Fuzor.SyncBackManager.Get().GetActiveDocument()).WherePasses(pInstanceFilter);

                IEnumerator<Element> it = pFc.ToElements().GetEnumerator();
                while ( it.MoveNext() )
                {
                    Element pInstance = it.Current;
                    if (pInstance != null)
                    {
                        if (!pExistingGroupSet.Contains(pInstance.Id.IntegerValue))
                        {
                            pExistingGroupSet.Add(pInstance.Id.IntegerValue);
                        }
                    }
                }
            }
            
            // The mirror plane has normal m_vObjHostNormal and passes through the midpoint of the
            // current origin and the target. Example: (0,0,0) and (2,0,0) give (1,0,0).
            XYZ vRectifyPoint = (pCreatedInstance.GetTransform().Origin + m_vObjPos)*0.5;
            Plane pPlane = new Plane(m_vObjHostNormal, vRectifyPoint);
            Autodesk.Revit.DB.ElementTransformUtils.MirrorElement(Fuzor.SyncBackManager.Get().GetActiveDocument(), pCreatedInstance.Id, pPlane);
            
            FamilyInstanceFilter pMatchingFamilyFilter = new FamilyInstanceFilter(Fuzor.SyncBackManager.Get().GetActiveDocument(), new ElementId(m_dwRevitSymbolId));
            
            FilteredElementCollector pMatchingFc = new FilteredElementCollector(Fuzor.SyncBackManager.Get().GetActiveDocument()).WherePasses(pMatchingFamilyFilter);
            IEnumerator<Element> pMatchingEnum = pMatchingFc.ToElements().GetEnumerator();

            while( pMatchingEnum.MoveNext())
            {
                Element pFamilyInstanceElement = pMatchingEnum.Current;
                if (pFamilyInstanceElement != null)
                {
                    // The first instance not seen before the mirror replaces the original. The
                    // original is deleted, and deletion errors are ignored.
                    if (!pExistingGroupSet.Contains(pFamilyInstanceElement.Id.IntegerValue))
                    {
                        FamilyInstance pFamilyInstance = pFamilyInstanceElement as FamilyInstance;
                        if (pFamilyInstance != null)
                        {
                            try
                            {
                                Fuzor.SyncBackManager.Get().GetActiveDocument().Delete(pCreatedInstance.Id);
                            }
                            catch (System.Exception)
                            {
                            }
                            pCreatedInstance = pFamilyInstance;
                            break;
                        }
                    }
                }
            }
        }


        return null;
    }

    /// <summary>
    /// Recursive search for the first face whose normal, taken at the centre of its UV bounding
    /// box, matches m_vObjHostNormal within 0.05. Solids are checked face by face, and geometry
    /// instances are searched through their symbol geometry. Returns null when nothing matches.
    /// </summary>
    public Face FindFace(GeometryObject pGeo)
    {
        Solid pSolid = pGeo as Solid;

        if (pSolid != null)
        {
            foreach (Face pFace in pSolid.Faces)
            {
                BoundingBoxUV pBounding = pFace.GetBoundingBox();

                UV pUV = (pBounding.Max + pBounding.Min) / 2.0;

                if(pFace.ComputeNormal(pUV).IsAlmostEqualTo(m_vObjHostNormal,0.05) )
                {
                    return pFace;
                }
            }
        }

        GeometryInstance pKnownInstance = pGeo as GeometryInstance;
        if( pKnownInstance != null && pKnownInstance.SymbolGeometry != null )
        {
            foreach (GeometryObject pChildGeo in pKnownInstance.SymbolGeometry)
            {
                Face pFace = FindFace(pChildGeo);
                if (pFace != null)
                {
                    return pFace;
                }
            }
        }
        
        return null;
    }


    /// <summary>
    /// A null or empty message means success. On success, a nonzero token queues a task that links
    /// m_dwRevitElementId to the token, plus a mesh delete for the token, and lighting fixtures
    /// trigger light-conflict resolution with both ids cut to UInt32. Any other message queues an
    /// annotation carrying the token and is returned unchanged to Execute's caller.
    /// </summary>
    public string TryResolveExecute(string res)
    {
        if (string.IsNullOrEmpty(res))
        {
            ulong fuzorToken = m_qwFuzorTokenId;
            if (fuzorToken != 0)
            {
                FuzorBackSyncAssociatedWithOriginalFuzorGO pSyncTrackTask = new FuzorBackSyncAssociatedWithOriginalFuzorGO((uint)m_dwRevitElementId, fuzorToken);
                FuzorTaskManager.Get().AddTask(pSyncTrackTask);

                FuzorMeshDeleteTask pDeleteTask = new FuzorMeshDeleteTask();
                Queue<UInt64> pMeshDeleteQueue = new Queue<UInt64>();
                pDeleteTask.m_pDeletedMeshQueue = pMeshDeleteQueue;
                pMeshDeleteQueue.Enqueue(m_qwFuzorTokenId);
                FuzorTaskManager.Get().AddTask(pDeleteTask);
            }

            if (m_bIsLighting)
            {
                Fuzor.SyncBackManager.Get().TryResolveLightConflict((UInt32)m_qwFuzorTokenId, (UInt32)m_dwRevitElementId);
            }

            return null;
        }

        FuzorAnnotationTask pAnnotationTask = new FuzorAnnotationTask("Not able to sync back", res, m_qwFuzorTokenId);
        FuzorTaskManager.Get().AddTask(pAnnotationTask);

        return res;
    }

    /// <summary>
    /// A constant 0 for every entry of this type.
    /// </summary>
    public override int GetEntryId()
    {
        return 0;
    }

    /// <summary>
    /// -1 until a placement passes review.
    /// </summary>
    public override int GetElementId()
    {
        return m_dwRevitElementId;
    }

    public override int GetDocumentId()
    {
        return (int)m_dwHostDocId;
    }

    /// <summary>
    /// The symbol id doubles as the group id. After Execute it reflects the resolved symbol.
    /// </summary>
    public override UInt32 GetGroupId()
    {
        return (UInt32)m_dwRevitSymbolId;
    }

}
