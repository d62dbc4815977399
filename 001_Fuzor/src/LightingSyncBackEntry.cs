/*
 * Applies a light adjustment sent back from Fuzor to a lighting fixture in the active Revit
 * document. Execute reads the fixture's light type and compares colour temperature, intensity and
 * loss factors with the entry's values. If any differ, it duplicates the fixture's type under a
 * name encoding the new values, writes them into the duplicate and moves the instance onto it.
 * Everything runs in one transaction: failures roll back and return a message, and success commits
 * and returns null. Families whose light type cannot be read are remembered in FuzorTaskManager,
 * and later entries for them fail without another read.
 */
using Autodesk.Revit.DB.Lighting;
using System;
using System.Linq;
using Autodesk.Revit.DB;

/// <summary>
/// Loss factors default to 1 and ids to 0; a document id of 0 means the entry applies to whichever
/// document is active.
/// </summary>
public class LightingSyncBackEntry : SyncBackEntry
{
    public uint m_dwDocumentId;
    public uint m_dwElementId;
    public float m_fColorTemperature;
    public float m_fIntensity;
    public float m_fLossFactor;

    public float m_fDirtLossFactor;
    public float m_fTiltLossFactor;
    public float m_fBallastLossFactor;
    public float m_fTemperatureLossFactor;
    public float m_fVoltageLossFactor;
    public float m_fSurfaceLossFactor;
    public float m_fLumenLossFactor;

    public LightingSyncBackEntry()
        : base(SyncBackType.LightingSyncBackEntry)
    {
        m_dwDocumentId = 0;
        m_dwElementId = 0;
        m_fColorTemperature = 0.0f;
        m_fIntensity = 0.0f;
        m_fLossFactor = 1.0f;

        m_fDirtLossFactor = 1.0f;
        m_fTiltLossFactor = 1.0f;
        m_fBallastLossFactor = 1.0f;
        m_fTemperatureLossFactor = 1.0f;
        m_fVoltageLossFactor = 1.0f;
        m_fSurfaceLossFactor = 1.0f;
        m_fLumenLossFactor = 1.0f;
    }

    public override string Execute()
    {

        // A non-zero document id must match the active document; 0 skips the check.
        if ((m_dwDocumentId != 0) && (m_dwDocumentId != Fuzor.SyncBackManager.Get().GetDocumentId()))
        {
            return "Adjusted lights is not in current active document";
        }
        Document targetDoc = Fuzor.SyncBackManager.Get().GetActiveDocument();
        Transaction transaction = new Transaction(targetDoc, "Adjust Light");
        transaction.Start();
        // A null result covers both a missing element and an element that is not a FamilyInstance.
        Autodesk.Revit.DB.FamilyInstance ele = Fuzor.SyncBackManager.Get().GetActiveDocument().GetElement(new Autodesk.Revit.DB.ElementId(System.Convert.ToInt32( m_dwElementId))) as Autodesk.Revit.DB.FamilyInstance;

        if (ele != null)
        {
            Autodesk.Revit.DB.Lighting.LightType lt = null;

            // Families already in the hash are not read again; lt then stays null, and the entry
            // fails with the invalid-light message further down.
            if (!FuzorTaskManager.Get().m_InvalidLightFamilyIdHash.ContainsKey(ele.Symbol.Family.Id.IntegerValue))
            {
                try
                {
                    lt = LightType.GetLightTypeFromInstance(targetDoc, ele.Id);
                }
                catch (System.Exception e)
                {
                    // Recording the family id means every later fixture of that family is rejected
                    // without calling GetLightTypeFromInstance again.
                    FuzorTaskManager.Get().m_InvalidLightFamilyIdHash.Add(ele.Symbol.Family.Id.IntegerValue, 0);
                    transaction.RollBack();
                    return "Invalid Light Type, this lighting fixture does not have valid light information";
                }
            }

            if (lt != null)
            {
                bool bChanged = false;
                // A difference of more than 1 K counts as a change. bChanged is set whenever any
                // compared value differs.
                double dTemperatureDiff = lt.GetInitialColor().TemperatureValue - m_fColorTemperature;
                if (System.Math.Abs(dTemperatureDiff) > 1.0)
                {
                    bChanged = true;
                }

                // Each intensity kind is turned into one value comparable with m_fIntensity; when
                // none of the four kinds matches it stays 0.
                double doriginalIntensity = 0.0;

                var pIlluminance = lt.GetInitialIntensity() as InitialIlluminanceIntensity;
                var pFlux = lt.GetInitialIntensity() as InitialFluxIntensity;
                var pLuminous = lt.GetInitialIntensity() as InitialLuminousIntensity;
                var pWattage = lt.GetInitialIntensity() as InitialWattageIntensity;
                if (pIlluminance != null)
                {
                    // Worked example: illuminance 100 at a distance of 10 ft gives radius 3.048 m,
                    // so 100 × 9.29 × π ≈ 2919.
                    double radius = pIlluminance.Distance * 0.3048 /*feet to meters*/;
                    doriginalIntensity = pIlluminance.Illuminance * (radius * radius) * Math.PI;//luxes to lumens
                }
                else if (pFlux != null)
                {
                    doriginalIntensity = pFlux.InitialIntensityValue;
                }
                else if (pLuminous != null)
                {
                    // Multiplies by π, so 100 becomes about 314.16.
                    doriginalIntensity = pLuminous.InitialIntensityValue * Math.PI;
                }
                else if (pWattage != null)
                {
                    var watt = pWattage.Wattage;
                    var efficacy = pWattage.Efficacy;
                    // For wattage, the stored InitialIntensityValue is compared as it is.
                    doriginalIntensity = pWattage.InitialIntensityValue;
                }

                // Intensities within 1 of each other count as equal, so 800.4 against 800 is no
                // change.
                double dOriginalIntensityDiff = doriginalIntensity - m_fIntensity;
                if (System.Math.Abs(dOriginalIntensityDiff) > 1.0)
                {
                    bChanged = true;
                }

                // Loss factors use a tolerance of 0.00001. A basic loss type compares only
                // m_fLossFactor, an advanced one compares all seven factors, and any other kind
                // fails the entry.
                var simpleloss = lt.GetLossFactor() as BasicLossFactor;
                var advancedloss = lt.GetLossFactor() as AdvancedLossFactor;
                if (simpleloss != null)
                {
                    var lossdiff = simpleloss.LossFactor - m_fLossFactor;
                    if (System.Math.Abs(lossdiff) > 0.00001)
                    {
                        bChanged = true;
                    }
                }
                else if (advancedloss != null)
                {
                    var diff = advancedloss.BallastLossFactor - m_fBallastLossFactor;
                    if (System.Math.Abs(diff) > 0.00001)
                    {
                        bChanged = true;
                    }
                    var diffDirt = advancedloss.LuminaireDirtDepreciation - m_fDirtLossFactor;
                    if (System.Math.Abs(diffDirt) > 0.00001)
                    {
                        bChanged = true;
                    }
                    var diffTilt = advancedloss.LampTiltLossFactor - m_fTiltLossFactor;
                    if (System.Math.Abs(diffTilt) > 0.00001)
                    {
                        bChanged = true;
                    }
                    var diffLumen = advancedloss.LampLumenDepreciation - m_fLumenLossFactor;
                    if (System.Math.Abs(diffLumen) > 0.00001)
                    {
                        bChanged = true;
                    }
                    var diffSurface = advancedloss.SurfaceDepreciationLossFactor - m_fSurfaceLossFactor;
                    if (System.Math.Abs(diffSurface) > 0.00001)
                    {
                        bChanged = true;
                    }
                    var diffTemp = advancedloss.TemperatureLossFactor - m_fTemperatureLossFactor;
                    if (System.Math.Abs(diffTemp) > 0.00001)
                    {
                        bChanged = true;
                    }
                    diff = advancedloss.VoltageLossFactor - m_fVoltageLossFactor;
                    if (System.Math.Abs(diff) > 0.00001)
                    {
                        bChanged = true;
                    }
                }
                else
                {
                    transaction.RollBack();
                    return "Invalid Light Loss Type, this lighting fixture is neither basic nor advanced";
                }

                // When every value matches, nothing is written; the transaction commits with no
                // change and null is returned.
                if (bChanged == true)
                {
                    string newSymbolName = ele.Symbol.Name;
                    // Strips an earlier suffix so names do not grow on repeated adjustments, e.g.
                    // "Downlight - Fuzor - 3000 K - 800lm - 0.8" is cut back to "Downlight" before
                    // the new suffix is added.
                    if (newSymbolName.Contains(" - Fuzor - "))
                    {
                        //new light already created;
                        newSymbolName = newSymbolName.Substring(0, newSymbolName.IndexOf(" - Fuzor - "));
                    }

                    // The casts truncate, so 3000.7 K gives "3000 K". Advanced loss factors are
                    // named too, in the order the duplicate gets them below, so entries that
                    // differ only in those do not share a type.
                    newSymbolName = newSymbolName +" - Fuzor - " + ((int)m_fColorTemperature).ToString() + " K - " + ((int)m_fIntensity).ToString() + "lm" + " - " + m_fLossFactor;
                    if (advancedloss != null)
                    {
                        newSymbolName = newSymbolName + " (" + string.Join(", ", m_fBallastLossFactor, m_fLumenLossFactor, m_fTiltLossFactor, m_fDirtLossFactor, m_fSurfaceLossFactor, m_fTemperatureLossFactor, m_fVoltageLossFactor) + ")";
                    }

                    Autodesk.Revit.DB.FamilySymbol pDupLightSymbol = null;
                    try
                    {
                        // The duplicate is a new type in the same family, and its light type is
                        // read through the duplicate's id, so the writes below change only the new
                        // type and not the original.
                        pDupLightSymbol = ele.Symbol.Duplicate(newSymbolName) as Autodesk.Revit.DB.FamilySymbol;
                        lt = LightType.GetLightType(Fuzor.SyncBackManager.Get().GetActiveDocument(), pDupLightSymbol.Id);
                        lt.SetInitialColor(new CustomInitialColor(m_fColorTemperature));

                        // please notice that it is not good idea to try to keep original luniaire information (lamp lumens changed due to surface efficiency) so we construct a new InitialIntensity but "manaully" setup with what Fuzor decodes
                        pIlluminance = lt.GetInitialIntensity() as InitialIlluminanceIntensity;
                        pFlux = lt.GetInitialIntensity() as InitialFluxIntensity;
                        pLuminous = lt.GetInitialIntensity() as InitialLuminousIntensity;
                        pWattage = lt.GetInitialIntensity() as InitialWattageIntensity;
                        // Flux types take the intensity directly. Wattage types keep their
                        // efficacy and get wattage = intensity / efficacy, e.g. 1200 / 80 = 15.
                        // Any other kind, such as illuminance or luminous, is replaced by a flux
                        // intensity of m_fIntensity.
                        if (pFlux != null)
                        {
                            pFlux.Flux = m_fIntensity;
                            lt.SetInitialIntensity(pFlux);
                        }
                        else if (pWattage != null)
                        {
                            var eta = pWattage.Efficacy;
                            pWattage.Wattage = m_fIntensity/eta;
                            lt.SetInitialIntensity(pWattage);
                        }
                        else
                        {
                            InitialFluxIntensity defaultInitFlux = new InitialFluxIntensity(m_fIntensity);
                            lt.SetInitialIntensity(defaultInitFlux);
                        }

                        // The loss kind follows the original type's: a non-null advancedloss
                        // selects the seven-factor form, otherwise the single basic factor is set.
                        if (advancedloss != null)
                        {
                            AdvancedLossFactor ilf = new AdvancedLossFactor(m_fBallastLossFactor, m_fLumenLossFactor, m_fTiltLossFactor, m_fDirtLossFactor, m_fSurfaceLossFactor, m_fTemperatureLossFactor, m_fVoltageLossFactor);
                            lt.SetLossFactor(ilf);
                        }
                        else
                        {
                            BasicLossFactor ilf = new BasicLossFactor(m_fLossFactor);
                            lt.SetLossFactor(ilf);
                        }

                        // Only this instance moves to the new type; other instances keep the
                        // original one.
                        ele.ChangeTypeId(pDupLightSymbol.Id);
                    }
                    catch (Exception e)
                    {
                        // If duplication fails, for example because a type with this name already
                        // exists, the instance is moved to the type of that name in the same
                        // family. A duplicate that could not be set up is not taken.
                        bool bNewTypeFound = false;

                        // Searches by exact name, suffix included, among the types of the
                        // instance's own family.
                        foreach (var symbol in ele.Symbol.Family.Symbols)
                        {
                            if (pDupLightSymbol == null && ((Autodesk.Revit.DB.FamilySymbol)symbol).Name == newSymbolName)
                            {
                                ele.ChangeTypeId(((Autodesk.Revit.DB.FamilySymbol)symbol).Id);
                                bNewTypeFound = true;
                                break;
                            }
                        }

                        if (bNewTypeFound == false)
                        {
                            transaction.RollBack();
                            return "Invalid Light Type, this lighting fixture does not have completed lighting information";
                        }

                    }
                }
            }
            else
            {
                transaction.RollBack();
                return "Invalid Light Type, this lighting fixture does not have valid light information";
            }

        }
        else
        {
            transaction.RollBack();
            return "Cannot Find Light In The File";
        }

        // Reached only when the fixture was found and its light type read, and either nothing
        // changed or the instance now uses a new or existing type.
        transaction.Commit();
        return null;
    }

    public override string GetEntryName()
    {
        return "Light Adjustment";
    }

    public override string GetEntryDescription()
    {
        float colorTemp = m_fColorTemperature;
        float intensity = m_fIntensity;
        uint eId = m_dwElementId;
        // Values print with two decimals, so 3000 gives "3000.00".
        return "Adjusted Light: " + eId.ToString() + " to temperature = " + colorTemp.ToString("0.00") + " ,intensity = " + intensity.ToString("0.00");
    }
    
    public override int GetEntryId()
    {
        // Always 0 for this entry kind.
        return 0;
    }

    public override int GetElementId()
    {
        // Returns -1 when the entry names another document, so it is not matched against elements
        // of the active one; otherwise it returns the element id as an int.
        uint dwCurrentDocumentId = Fuzor.SyncBackManager.Get().GetDocumentId();
        if ((m_dwDocumentId != 0) && (m_dwDocumentId != dwCurrentDocumentId))
        {
            return -1;
        }
        
        return (int)(m_dwElementId);
    }

    public override int GetDocumentId()
    {
        // 0 means the entry named no document.
        return (int)(m_dwDocumentId);
    }
}
