using System.IO;

namespace VD.Core
{
	/// <summary>
	/// Fetches a resource over one protocol: its text, a ranged stream or its size and type.
	/// </summary>
	public interface IProtocolProvider
	{
		/// <summary>
		/// The stream from initialPosition on; a positive endPosition ends it there.
		/// </summary>
		Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition);

		RemoteFileInfo GetRemoteResource(ResourceLocation rl, out Stream stream);

		string GetData(ResourceLocation rl);
	}
}
