/*
 * Holds the settings for one exported light: intensity, colour, a set of loss factors, an RGB
 * filter, fixture and host identifiers, source positions and IES photometry text with its file
 * name.
 */
using System;
using System.Collections.Generic;
using VelneTo;

namespace Fuzor_Civil3D
{
  class ExportLightData
  {
    public float m_fIntensity;
    public float m_fColor;
    public float m_fLossFactor;
    public float m_fDirtLoss;
    public float m_fTiltLoss;
    public float m_fBallastLoss;
    public float m_fTemperatureLoss;
    public float m_fVoltageLoss;
    public float m_fSurfaceLoss;
    public float m_fLumenDepLoss;
    public byte m_cFilterRed;
    public byte m_cFilterGreen;
    public byte m_cFilterBlue;
    public UInt64 m_ullFixtureId;
    public List<Vector> m_vLightSourceList = new List<Vector>();
    public List<Vector> m_vLightSourcePoleList = new List<Vector>();
    public Vector m_vDistParams;
    public Vector m_vShapeParams;
    public string m_pIESData = "";
    public string m_pIESFileName = "";
    public bool m_bIsDelete;
    public Int32 m_dwHostCategoryId;

    /// <summary>
    /// Sets defaults of 2500 for intensity, 4800 for colour and 1.0 for every loss factor. Each
    /// filter channel is 255, so the filter starts at full white. All vector components and the
    /// fixture id are zero, and the host category id is -1.
    /// </summary>
    public ExportLightData()
    {
      m_fIntensity = 2500;
      m_fColor = 4800;
      m_fLossFactor = 1.0f;
      m_fDirtLoss = 1.0f;
      m_fTiltLoss = 1.0f;
      m_fBallastLoss = 1.0f;
      m_fTemperatureLoss = 1.0f;
      m_fVoltageLoss = 1.0f;
      m_fSurfaceLoss = 1.0f;
      m_fLumenDepLoss = 1.0f;
      m_cFilterRed = 255;
      m_cFilterGreen = 255;
      m_cFilterBlue = 255;
      m_ullFixtureId = 0;
      m_vDistParams.x = 0.0f;
      m_vDistParams.y = 0.0f;
      m_vDistParams.z = 0.0f;
      m_vDistParams.w = 0.0f;
      m_vShapeParams.x = 0.0f;
      m_vShapeParams.y = 0.0f;
      m_vShapeParams.z = 0.0f;
      m_vShapeParams.w = 0.0f;
      m_bIsDelete = false;
      m_dwHostCategoryId = -1;
    }
  }
}
