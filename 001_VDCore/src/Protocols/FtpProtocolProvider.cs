using System;
using System.IO;
using System.Net;
using NLog;

namespace VD.Core.Protocols
{
	/// <summary>
	/// Fetches files over FTP through FtpWebRequest, with the proxy settings of BaseProtocolProvider.
	/// </summary>
	public class FtpProtocolProvider : BaseProtocolProvider, IProtocolProvider
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		private FtpWebRequest CreateRequest(ResourceLocation rl, string method)
		{
			FtpWebRequest request = (FtpWebRequest)GetRequest(rl);
			request.Method = method;
			request.UseBinary = true;
			if (rl.Authenticate)
			{
				request.Credentials = new NetworkCredential(rl.Login, rl.Password);
			}
			return request;
		}

		/// <summary>
		/// FTP can only start at an offset (REST), so the stream runs to the end of the file
		/// whatever endPosition is.
		/// </summary>
		public virtual Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition)
		{
			logger.Trace("CreateStream rl={0} initialPosition={1} endPosition={2}", rl, initialPosition, endPosition);
			FtpWebRequest request = CreateRequest(rl, WebRequestMethods.Ftp.DownloadFile);
			request.ContentOffset = initialPosition;
			return request.GetResponse().GetResponseStream();
		}

		public virtual RemoteFileInfo GetRemoteResource(ResourceLocation rl, out Stream stream)
		{
			logger.Trace("GetRemoteResource rl={0}", rl);
			RemoteFileInfo result = new RemoteFileInfo();
			using (WebResponse response = CreateRequest(rl, WebRequestMethods.Ftp.GetFileSize).GetResponse())
			{
				result.FileSize = response.ContentLength;
			}
			// The server restarts a transfer at any offset, so ranges are allowed when the
			// location allows multiple downloads.
			result.AcceptRanges = rl.TryUseMultipleDownloads;
			result.FileURL = rl.URL;
			stream = CreateStream(rl, 0, 0);
			return result;
		}

		public virtual string GetData(ResourceLocation rl)
		{
			logger.Trace("GetData rl={0}", rl);
			using (StreamReader reader = new StreamReader(CreateStream(rl, 0, 0)))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
