/*
 * Declares shared types: connection states, FuzorToRevit message kinds, and an interface for
 * objects that write themselves through a BinaryWriter.
 */
using System.IO;

namespace Fuzor_Navisworks
{
	public enum ConnectState
	{
		NotConnected,
		Connecting,
		ConnectFailed,
		Connected,
		Disconnected
	}

	public enum FuzorToRevit
	{
		/// <summary>
		/// As the first member, Invalid is zero, the default of any unassigned FuzorToRevit value.
		/// </summary>
		Invalid,
		SelectedObject,
		CameraData,
		ValidPeerData,
		FoliageData,
		FamilyPlacementData,
		LightData,
		ParticleData,
		CctvData,
		RefitData,
		DeletionData,
		MaterialObjectData,
		MaterialPropertyData,
		InvokeBacksync,
		RequestFamily
	}

	internal interface INetworkSerializable
	{
		void SerializeTo(BinaryWriter writer);
	}
}
