/*
 * Exception that carries only a message, handed to the base Exception.
 */
using System;


namespace VD.Core.Video.Impl
{
	public class VideoServerException: Exception
	{

		public VideoServerException(string message)
			: base(message)
		{
		}
	}
}
