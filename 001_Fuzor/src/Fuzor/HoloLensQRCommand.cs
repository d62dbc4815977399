/*
 * Loads the FuzorQR family from the folder holding this assembly, lets the user place instances of
 * it, and then gives each new instance a label built from its element id. While the placement
 * prompt runs, OnDocumentChange collects each added FuzorQR instance into m_NewQRCodes, which
 * Execute labels in a second transaction and then empties. The enabler makes the command available
 * only while a document is open.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using System.Windows;
using Fuzor.Properties;
using System.Collections.Generic;
using System.Linq;

namespace Fuzor
{
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class HoloLensQRCommand : IExternalCommand
    {
        /// <summary>
        /// Shared between OnDocumentChange, which fills it during placement, and Execute, which
        /// labels and clears it afterwards.
        /// </summary>
        private List<FamilyInstance> m_NewQRCodes;
            
        public HoloLensQRCommand()
        {
            m_NewQRCodes = new List<FamilyInstance>();
        }
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            if (uiapp != null && uiapp.ActiveUIDocument != null && uiapp.ActiveUIDocument.Document != null)
            {
                UIDocument uidoc = uiapp.ActiveUIDocument;
                Document doc = uidoc.Document;
                Transaction transLoadFamily = new Transaction(doc, "Load QR Family");
                transLoadFamily.Start();
                string strQRFamilyPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(HoloLensQRCommand).Assembly.Location), "FuzorQR.rfa");
                FamilySymbol qrSymbol = null;
                // The host does not load a family the project already has (an earlier run loaded
                // it): its type is then found in the project.
                if (doc.LoadFamilySymbol(strQRFamilyPath, "FuzorQR", out qrSymbol) ||
                    (qrSymbol = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault(s => s.Family.Name == "FuzorQR" && s.Name == "FuzorQR")) != null)
                {
                    // The load transaction is committed before placement because the placement
                    // prompt must run outside an open transaction.
                    transLoadFamily.Commit();

                    // The handler is attached only around the prompt, so only elements added
                    // during this placement are collected.
                    uiapp.Application.DocumentChanged += OnDocumentChange;
                    try
                    {
                        // Cancelling placement ends the prompt with an exception; swallowing it
                        // lets the instances already placed still be labelled below.
                        uiapp.ActiveUIDocument.PromptForFamilyInstancePlacement(qrSymbol);
                    }
                    catch( System.Exception )
                    {
                    }
                    // Detached here so that later edits to the document are no longer collected.
                    uiapp.Application.DocumentChanged -= OnDocumentChange;

                    Transaction transAssignValues = new Transaction(doc, "Init QR Codes");
                    transAssignValues.Start();
                    // Each collected instance gets its "QR Label" parameter set, e.g. an instance
                    // with id 4512 becomes "QR 4512"; instances without that parameter keep their
                    // value.
                    IEnumerator<FamilyInstance> enumQRCodes = m_NewQRCodes.GetEnumerator();
                    if (enumQRCodes.MoveNext())
                    {
                        do
                        {
                            FamilyInstance qr =  enumQRCodes.Current;
                            Parameter param = qr.get_Parameter("QR Label");
                            if (param != null)
                                param.Set("QR " + qr.Id.IntegerValue);
                        } while (enumQRCodes.MoveNext());
                    }
                    transAssignValues.Commit();
                    // Emptied so that the next run starts with no instances from this one.
                    m_NewQRCodes.Clear();
                }   
                else
                {
                    // Commits even when the family is neither loaded nor found; nothing is placed
                    // and the command still reports success.
                    transLoadFamily.Commit();
                }
                return Result.Succeeded;
            }

            return Result.Failed;
        }

        /// <summary>
        /// Checks every element added by the change and keeps those that are FamilyInstances named
        /// "FuzorQR"; any other added element is ignored.
        /// </summary>
        public void OnDocumentChange(Object sender, DocumentChangedEventArgs e)
        {
            using (IEnumerator<ElementId> enumElementIds = e.GetAddedElementIds().GetEnumerator())
            {
                while( enumElementIds.MoveNext())
                {
                    FamilyInstance famInst = e.GetDocument().GetElement(enumElementIds.Current) as FamilyInstance;
                    if (famInst != null && famInst.Name == "FuzorQR")
                    {
                        m_NewQRCodes.Add(famInst);
                    }
                }
            }
        }
    }

    // return true that marks the HoloLensQRCommand active
    public class HoloLensQRCommandEnabler : IExternalCommandAvailability
    {
        /// <summary>
        /// True whenever there is an active document; the category set is not consulted.
        /// </summary>
        public bool IsCommandAvailable(UIApplication uiapp, CategorySet catSet)
        {
            return (uiapp.ActiveUIDocument != null && uiapp.ActiveUIDocument.Document != null) ? true : false;
        }
    }
}
