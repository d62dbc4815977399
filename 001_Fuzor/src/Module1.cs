internal partial class Module1 {
    /// <summary>
    /// Returns the integer id of the phase named exactly "Existing" as soon as one is found;
    /// otherwise it returns the id of the last non-null phase enumerated, or 0 when the active
    /// document has no phases.
    /// </summary>
    internal static int GetExistingPhaseId() {
        Autodesk.Revit.DB.FilteredElementCollector collector = new Autodesk.Revit.DB.FilteredElementCollector(Fuzor.SyncBackManager.Get().GetActiveDocument());
        collector.OfClass(typeof(Autodesk.Revit.DB.Phase));
        int phaseId = 0;
        foreach (Autodesk.Revit.DB.Element element in collector) {
            if (element != null) {
                if (element.Name == "Existing") {
                    return element.Id.IntegerValue;
                }
                // Remembering each phase seen is what supplies the fallback when no phase matches
                // the name.
                phaseId = element.Id.IntegerValue;
            }
        }
        return phaseId;
    }
    internal static double abs(double _X) {
        return System.Math.Abs(_X);
    }
    /// <summary>
    /// Finds the first 3D view whose name matches the given name exactly, using case-sensitive
    /// string equality; a null name or no match yields null.
    /// </summary>
    internal static Autodesk.Revit.DB.View Get3DView(Autodesk.Revit.DB.Document doc, string szSelectedSyncView) {
        Autodesk.Revit.DB.FilteredElementCollector collector = new Autodesk.Revit.DB.FilteredElementCollector(doc);
        collector.OfClass(typeof(Autodesk.Revit.DB.View3D));
        foreach (Autodesk.Revit.DB.View3D view in collector) {
            if (view != null && szSelectedSyncView != null && view.Name == szSelectedSyncView) {
                return view;
            }
        }
        return null;
    }
    /// <summary>
    /// Appends an entry carrying the document name, the file's byte length and the linked flag, but
    /// only when the file exists on disk.
    /// </summary>
    internal static void AddFileNameAndLength(string a_sFilename, string a_sDocumentName, bool a_bIsLinked, System.Collections.Generic.List<FileNameAndLength> gcFileName) {
        try {
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(a_sFilename);
            if (fileInfo.Exists) {
                gcFileName.Add(new FileNameAndLength(a_sDocumentName, (ulong)fileInfo.Length, a_bIsLinked));
            }
        } catch (System.Exception ex) {
            System.Diagnostics.Debug.Print(string.Concat("Error to fileinfo ", ex.ToString()));
        }
    }
    /// <summary>
    /// Linear scan that returns the first property whose name equals the target, or null when none
    /// matches.
    /// </summary>
    internal static ExportedAssetProperty FindAssetPropertyByName(string a_sToFind, System.Collections.Generic.List<ExportedAssetProperty> a_sAssetProperties) {
        for (int index = 0; index < a_sAssetProperties.Count; index++) {
            if (a_sAssetProperties[index].m_sName == a_sToFind) {
                return a_sAssetProperties[index];
            }
        }
        return null;
    }
    /// <summary>
    /// The float is widened to double for Math.Abs and then narrowed back; fabs below does the
    /// same.
    /// </summary>
    internal static float fabsf(float _X) {
        return (float)System.Math.Abs((double)_X);
    }
    internal static float fabs(float _X) {
        return (float)System.Math.Abs((double)_X);
    }
    /// <summary>
    /// Puts R in the lowest byte and A in the highest, so R=0xFF, G=0, B=0, A=0xFF gives
    /// 0xFF0000FF. Each channel must fit in 8 bits, or its extra bits overlap the next channel.
    /// </summary>
    internal static uint PackColor(uint a_dwR, uint a_dwG, uint a_dwB, uint a_dwA) {
        return ((a_dwA << 8 | a_dwB) << 8 | a_dwG) << 8 | a_dwR;
    }
    internal static float SrgbToLinear(float fSRGB) {
        // The linear segment of the sRGB curve applies at or below 0.04045, so 0.03 becomes about
        // 0.00232.
        if (fSRGB <= 0.04045f) {
            return fSRGB / 12.92f;
        }
        return powf((float)((fSRGB + 0.054999999701976776) / 1.0549999475479126), 2.4f);
    }
    /// <summary>
    /// Appends eight half-size boxes that tile the input box to the list without clearing it first.
    /// Indices 0 to 3 lie in the lower Z half and 4 to 7 in the upper half, each going around XY
    /// from the min corner.
    /// </summary>
    internal static void SplitIntoOctants(Autodesk.Revit.DB.BoundingBoxXYZ boundingBox, System.Collections.Generic.List<Autodesk.Revit.DB.BoundingBoxXYZ> octantsMinMax) {
        Autodesk.Revit.DB.XYZ quarter;
        Autodesk.Revit.DB.XYZ center = new Autodesk.Revit.DB.XYZ((boundingBox.Min.X + boundingBox.Max.X) * 0.5, (boundingBox.Min.Y + boundingBox.Max.Y) * 0.5, (boundingBox.Min.Z + boundingBox.Max.Z) * 0.5);
        // The quarter extent is the offset from the box centre to each octant centre, and also
        // each octant's half-size. For X from 0 to 4, the centre is 2 and the quarter is 1, giving
        // octants 0 to 2 and 2 to 4.
        quarter = new Autodesk.Revit.DB.XYZ((boundingBox.Max.X - boundingBox.Min.X) * 0.25, (boundingBox.Max.Y - boundingBox.Min.Y) * 0.25, (boundingBox.Max.Z - boundingBox.Min.Z) * 0.25);
        Autodesk.Revit.DB.XYZ[] octantCenters = new Autodesk.Revit.DB.XYZ[8];
        octantCenters[0] = new Autodesk.Revit.DB.XYZ(center.X - quarter.X, center.Y - quarter.Y, center.Z - quarter.Z);
        octantCenters[1] = new Autodesk.Revit.DB.XYZ(quarter.X + center.X, center.Y - quarter.Y, center.Z - quarter.Z);
        octantCenters[2] = new Autodesk.Revit.DB.XYZ(quarter.X + center.X, quarter.Y + center.Y, center.Z - quarter.Z);
        octantCenters[3] = new Autodesk.Revit.DB.XYZ(center.X - quarter.X, quarter.Y + center.Y, center.Z - quarter.Z);
        octantCenters[4] = new Autodesk.Revit.DB.XYZ(center.X - quarter.X, center.Y - quarter.Y, quarter.Z + center.Z);
        octantCenters[5] = new Autodesk.Revit.DB.XYZ(quarter.X + center.X, center.Y - quarter.Y, quarter.Z + center.Z);
        octantCenters[6] = new Autodesk.Revit.DB.XYZ(quarter.X + center.X, quarter.Y + center.Y, quarter.Z + center.Z);
        octantCenters[7] = new Autodesk.Revit.DB.XYZ(center.X - quarter.X, quarter.Y + center.Y, quarter.Z + center.Z);
        for (int index = 0; index < octantCenters.Length; index++) {
            Autodesk.Revit.DB.BoundingBoxXYZ octant = new Autodesk.Revit.DB.BoundingBoxXYZ();
            octant.Min = new Autodesk.Revit.DB.XYZ(octantCenters[index].X - quarter.X, octantCenters[index].Y - quarter.Y, octantCenters[index].Z - quarter.Z);
            octant.Max = new Autodesk.Revit.DB.XYZ(octantCenters[index].X + quarter.X, octantCenters[index].Y + quarter.Y, octantCenters[index].Z + quarter.Z);
            octantsMinMax.Add(octant);
        }
    }
}
