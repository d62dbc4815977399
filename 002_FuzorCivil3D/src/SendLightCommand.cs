using System.Collections.Generic;
using System.IO;
using System.Text;
using VelneTo;

namespace Fuzor_Civil3D
{
    /// <summary>
    /// The collected lights, as "LIGHTDATA" (envelope object id 0): int32 count, then each light's
    /// fields in ExportLightData's order: float32 intensity, float32 colour temperature, 8 x float32
    /// loss factors (loss, dirt, tilt, ballast, temperature, voltage, surface, lumen depreciation),
    /// 3 x uint8 filter red, green, blue, uint64 fixture id, the light sources and the pole points
    /// (each int32 count, int32 element size 32 or 0 when empty, then Vectors: 4 x float64, a source
    /// in drawing units with w 1), Vector distribution, Vector shape, Str8 web file text, Str8 web
    /// file name, bool deleted, int32 host category id.
    /// </summary>
    class SendLightCommand : FuzorCommand
    {
        private Dictionary<ulong, ExportLightData> mLights;

        public SendLightCommand(Dictionary<ulong, ExportLightData> lights)
            : base("LIGHTDATA", 0)
        {
            mLights = lights;
        }

        protected override void SerializeTo(BinaryWriter writer)
        {
            writer.Write(mLights.Count);
            foreach (ExportLightData light in mLights.Values)
            {
                writer.Write(light.m_fIntensity);
                writer.Write(light.m_fColor);
                writer.Write(light.m_fLossFactor);
                writer.Write(light.m_fDirtLoss);
                writer.Write(light.m_fTiltLoss);
                writer.Write(light.m_fBallastLoss);
                writer.Write(light.m_fTemperatureLoss);
                writer.Write(light.m_fVoltageLoss);
                writer.Write(light.m_fSurfaceLoss);
                writer.Write(light.m_fLumenDepLoss);
                writer.Write(light.m_cFilterRed);
                writer.Write(light.m_cFilterGreen);
                writer.Write(light.m_cFilterBlue);
                writer.Write(light.m_ullFixtureId);
                SerializeArray(light.m_vLightSourceList, writer, true, true);
                SerializeArray(light.m_vLightSourcePoleList, writer, true, true);
                light.m_vDistParams.SerializeTo(writer);
                light.m_vShapeParams.SerializeTo(writer);
                SerializeString(light.m_pIESData, Encoding.UTF8, writer);
                SerializeString(light.m_pIESFileName, Encoding.UTF8, writer);
                writer.Write(light.m_bIsDelete);
                writer.Write(light.m_dwHostCategoryId);
            }
        }
    }
}
