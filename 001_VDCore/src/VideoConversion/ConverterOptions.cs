using System;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace VD.Core.VideoConversion
{
	/// <summary>
	/// Keeps validation parameters.
	/// </summary>
	public class ConverterOptions : UserControl
	{
		/// <summary>
		/// Creates the default ConversionProfile with the default name and FileFormat
		/// </summary>
		/// <param name="profileName">Profile name</param>
		/// <returns>Default conversion profile</returns>
		public virtual VideoConversionProfile ConversionProfile(string profileName)
		{
			// Base profile keeps the flv format; derived panels override this to produce real
			// conversion settings.
			return new VideoConversionProfile() { Name = profileName, FileFormat = "flv" };
		}

		/// <summary>
		/// Whick the Device conversion should be applied for. The default value is Original.
		/// </summary>
		public virtual VideoConversionProfile.TargetDevices TargetDevice
		{
			get
			{
				return VideoConversionProfile.TargetDevices.Original;
			}
		}

		/// <summary>
		/// Sets the UI items
		/// </summary>
		/// <param name="profile"></param>
		public virtual void SetUI(VideoConversionProfile profile)
		{
		}

		/// <summary>
		/// Static, so it cannot be overridden; it always returns null here.
		/// </summary>
		public static String[] GetConversionString(VideoConversionProfile profile)
		{
			return null;
		}

		/// <summary>
		/// Returns validation result.
		/// </summary>
		public virtual bool IsValid
		{
			// The base panel has no inputs, so it is always valid.
			get { return true; }
		}
	}
}
