/*
 * Gathers the drawing's lights into export records keyed by object id and sends them in one
 * command. AddEntry converts each light's color, photometric intensity, color temperature, IES
 * profile and transformed position. SendData sends the collected set only when it is non-empty.
 * Reset clears both the lights and the cache of IES file contents, so the next export starts
 * fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using VelneTo;

namespace Fuzor_Civil3D
{
    class LightManager
    {
        /// <summary>
        /// Keyed by the generated fixture id. A later light whose id is already present is dropped
        /// by the catch in AddEntry, so the first one is kept.
        /// </summary>
        Dictionary<UInt64, ExportLightData> m_LightData = new Dictionary<UInt64, ExportLightData>();
        /// <summary>
        /// Holds one IES file's text with its path. Setting IESPath also derives the file name with
        /// extension: a path ending in a.ies gives a.ies.
        /// </summary>
        class IESData
        {
            public string IESPath
            {
                get { return m_sIESPath; }
                set
                {
                    m_sIESPath = value;
                    m_sIESFileNameAndExt = Path.GetFileName(value);
                }
            }

            public string IESFileName { get { return m_sIESFileNameAndExt; } }

            private string m_sIESPath = "";
            private string m_sIESFileNameAndExt = "";
            public string m_sIESData = "";

        }

        /// <summary>
        /// Keyed by the light's web file path exactly as stored, so each readable file is read from
        /// disk once per Reset and shared by every light using it.
        /// </summary>
        Dictionary<string, IESData> m_IESDataLookup = new Dictionary<string, IESData>();
        public void Reset()
        {
            m_LightData.Clear();
            m_IESDataLookup.Clear();
        }

        public void SendData()
        {
            if (m_LightData.Count > 0)
            {
                SendLightCommand cmd = new SendLightCommand(m_LightData);
                cmd.Send();
            }
        }

        public void AddEntry(Light a_Light, Matrix3d transform)
        {
            ExportLightData objItem = new ExportLightData();
            objItem.m_cFilterRed = a_Light.LightColor.Red;
            objItem.m_cFilterGreen = a_Light.LightColor.Green;
            objItem.m_cFilterBlue = a_Light.LightColor.Blue;
            // intensity is scaled by method, for example Illuminance at 2 m gives a factor of 4π,
            // and is the intensity sent.
            double intensity = a_Light.PhysicalIntensity;

            // For PeakIntensity, a value of 100 becomes about 314.16. Any method not listed here
            // keeps the physical intensity unchanged.
            switch (a_Light.PhysicalIntensityMethod)
            {
                case PhysicalIntensityMethod.PeakIntensity:
                    intensity *= Math.PI;
                    break;
                case PhysicalIntensityMethod.Illuminance:
                    {
                        // The illuminance distance is in drawing units, so it is converted to
                        // meters before squaring.
                        double dist = a_Light.IlluminanceDistance * FuzorMath.DOCUNIT2METER;
                        intensity *= dist * dist * Math.PI;
                        break;
                    }

            }

            objItem.m_fIntensity = (float)intensity;
            objItem.m_fColor = (float)a_Light.LampColorTemp;

            // A light with a null web file path gets no IES profile. Otherwise a cached or freshly
            // read profile fills in both the IES text and the file name.
            if(a_Light.WebFile != null)
            {
                IESData iesData = null;
                if (m_IESDataLookup.ContainsKey(a_Light.WebFile) == true)
                {
                    iesData = m_IESDataLookup[a_Light.WebFile];
                }
                else
                {
                    try
                    {
                        // A missing or unreadable file leaves iesData null and is not cached, so
                        // later lights will try to read it again.
                        if (File.Exists(a_Light.WebFile) == true)
                        {
                            iesData = new IESData();
                            iesData.m_sIESData = File.ReadAllText(a_Light.WebFile);
                            iesData.IESPath = a_Light.WebFile;
                            m_IESDataLookup.Add(a_Light.WebFile, iesData);
                        }
                    }
                    catch (Exception) { }
                }

                if (iesData != null)
                {
                    objItem.m_pIESData = iesData.m_sIESData;
                    objItem.m_pIESFileName = iesData.IESFileName;
                }
           }
           

            // The position is moved by the caller's transform and sent as a homogeneous point with
            // w = 1.
            var position = a_Light.Position.TransformBy(transform);
            objItem.m_vLightSourceList.Add(new Vector(position.X, position.Y, position.Z, 1));
            
            // The fixture id comes from GenerateObjectId, given a zero index, the light's ObjectId
            // and the plugin's document id.
            UInt64 objIndex = 0;
            UInt64 ullFinalObjectId = FuzorModelCommand.GenerateObjectId(ref objIndex, a_Light.ObjectId, FuzorPlugin.mDocumentId);
            objItem.m_ullFixtureId = ullFinalObjectId;
            // Dictionary.Add throws on a duplicate key. The catch keeps the entry already stored
            // for that id.
            try
            {
                m_LightData.Add(ullFinalObjectId, objItem);
            }
            catch (Exception) { }
        }


    }
}
