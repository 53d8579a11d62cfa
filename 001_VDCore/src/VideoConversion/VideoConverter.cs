/*
 * Runs ffmpeg.exe from the application's executable folder as a hidden child process to convert a
 * file through one or more argument templates, read a video's duration, or extract JPEG
 * thumbnails. Each job reads the tool's standard error line by line, where ffmpeg prints its
 * Duration line and messages. The process last started is kept in shellProcess so Dispose and the
 * finalizer can kill it. Conversion writes to a GUID-named temporary file beside the target and
 * moves it into place only after exit code 0.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows;
using WPFLocalization;
using NLog;
using VD.Core.ErrorManagement;
using System.Xml.XPath;
using System.Windows.Threading;
using System.Windows.Controls;
using VD.Core.FileGarbage;

namespace VD.Core.VideoConversion
{
	public class VideoConverter:IDisposable
	{
		private const string VIDEO_CONVERTER_FORMAT_PROPERTY = "VideoConverterFormatProperty";
		private const string FFMPEG_FILE="ffmpeg.exe";
		/// <summary>
		/// Arguments: {0} video, {1}x{2} frame size, {3} output folder, {4} file prefix. At -r 0.2
		/// one frame is taken every five seconds over the first minute, so up to 12 images named
		/// prefix001.jpg, prefix002.jpg and so on.
		/// </summary>
		private const string FFMPEG_THUMBNAILS_CMD_TEMPLATE = "-y -i \"{0}\" -r 0.2 -s {1}x{2} -pix_fmt rgb24 -loop_output 1 -ss 00:00:00 -t 00:01:00 -f image2 \"{3}\\{4}%03d.jpg\"";
		
		private Process shellProcess;
		private static Logger logger=NLog.LogManager.GetCurrentClassLogger();

		public void ConvertDownloadedFile(string srcFileName,string targetFileName, VideoConversionProfile conversionProfile)
		{
			// Turns the profile into argument templates through ConversionProfileManager and runs
			// them with the overload below.
			ConvertDownloadedFile(ConversionProfileManager.GetConversionString(conversionProfile), srcFileName, targetFileName);
		}

		public void ConvertDownloadedFile(string[] conversionStrings, string srcFileName, string targetFileName)
		{
			string dir = Path.GetDirectoryName(targetFileName);
			bool deleteSource = false;
			// Starts at 1, so if no template ever runs, as with an empty list or a missing
			// ffmpeg.exe, the call ends in FFMpegException.
			int exitCode = 1;
			string conversionParameters = string.Empty;
			// Files registered under this identity, such as logo images, are collected in the
			// finally block.
			string identity = GarbageFileManager.GetNewIdentity();
			StringBuilder log = new StringBuilder();
			try
			{
				string wDir = Path.GetDirectoryName(Application.ResourceAssembly.Location);
				// One temporary name with the target's extension is reused by every template; for
				// a target movie.mp4 it is a GUID plus .mp4 in the same folder.
				string tempTarget = Path.Combine(dir, Guid.NewGuid().ToString() + Path.GetExtension(targetFileName));
				string fmgDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
				foreach (string conversionString in conversionStrings)
				{
					logger.Trace(string.Format("Convert ConversionString={0}",conversionString));
					if (string.IsNullOrEmpty(conversionString))
						return; //it's a pass-through conversion
					// Each template takes {0} as the source path and {1} as the temporary output.
					conversionParameters = string.Format(conversionString, srcFileName, tempTarget);

					// handle logos
					string logoFile = TextUtil.JustAfter(conversionString, "-vf \"movie='", "' [logo");
					if (!string.IsNullOrEmpty(logoFile))
					{
						GarbageFileManager.Instance.AddFile(Path.Combine(fmgDir, logoFile), identity);
					}

					string executablePath = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), FFMPEG_FILE);
					if (File.Exists(executablePath))
					{
						ProcessStartInfo startInfo = new ProcessStartInfo(executablePath, conversionParameters);
						startInfo.UseShellExecute = false;
						startInfo.CreateNoWindow = true;
						startInfo.RedirectStandardError = true;
						startInfo.RedirectStandardOutput = true;
						startInfo.WorkingDirectory = wDir;
						using (shellProcess = Process.Start(startInfo))
						{
							StreamReader sError = shellProcess.StandardError;
							// Standard error is read to its end before WaitForExit; every line is
							// kept in log for FFMpegException.
							do
							{
								string line = sError.ReadLine();
								log.AppendLine(line);
							} while (!sError.EndOfStream);
							shellProcess.WaitForExit();
							exitCode = shellProcess.ExitCode;
							// On a nonzero exit the temporary file is deleted and the next
							// template is tried; exitCode keeps the latest result, so a later
							// success clears an earlier failure.
							if (exitCode != 0)
							{
								try
								{
									if (shellProcess.StandardOutput != null)
										logger.Error(shellProcess.StandardOutput.ReadToEnd());
									File.Delete(tempTarget);
									continue;
								}
								catch (Exception)
								{
									continue;
								}
							}
							// An existing target is deleted so the move can take its place; a
							// failed delete is only logged.
							if (File.Exists(targetFileName))
							{
								try
								{
									File.Delete(targetFileName);
								}
								catch (Exception ex)
								{
									logger.DebugException("Unable to delete existing target file before conversion", ex);
								}
							}
							File.Move(tempTarget, targetFileName);// rename it after conversion
						}
						continue;
					}
					// Reached only when ffmpeg.exe is missing: a critical log entry is added and
					// exitCode is left as it was.
					logger.Debug("Video Convertion tool not found");
					VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem()
					{
						Type = LogItemType.Critical,
						Description = LocExtension.GetString("FFMpegNotFound"),
						Occured = DateTime.Now
					});
				}
			}
			catch (Exception ex)
			{
				// Any exception forces exitCode to 1, so FFMpegException is thrown after cleanup.
				exitCode = 1;
				logger.DebugException("Unable to convert file", ex);
				VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem()
				{
					Type = LogItemType.Critical,
					Exception = ex,
					Description = LocExtension.GetString("FileConversionFailed"),
					Occured = DateTime.Now
				});
			}
			finally
			{
				try
				{
					if (deleteSource)
						File.Delete(srcFileName);
					GarbageFileManager.Instance.CollectMyGarbage(identity);
				}
				catch (Exception dex)
				{
					logger.TraceException("Unable to delete temp file", dex);
				}
			}
			if (exitCode != 0)
			{
				// Carries the full standard-error log and the arguments of the last template
				// formatted.
				FFMpegException ex = new FFMpegException(LocExtension.GetString("ConversionErrorOccured"));
				ex.FFmpegLog = log.ToString();
				ex.ConversionParameters = conversionParameters;
				throw ex;
			}			
		}

		/// <summary>
		/// Runs ffmpeg with only an input file and reads the duration it prints; for example
		/// "Duration: 00:01:30.50," gives 90.5 seconds. Returns 0 when no such line parses, and any
		/// error is swallowed.
		/// </summary>
		public double CalculateVideoLength(string fileName)
		{
			double ret = 0d;
			logger.Trace(string.Format("CalculateVideoLength fileName='{0}'", fileName));
			string pars = string.Format("-i \"{0}\"",fileName);
			string executablePath = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), FFMPEG_FILE);				
			ProcessStartInfo startInfo = new ProcessStartInfo(executablePath, pars);
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.WorkingDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.StartupPath);
			startInfo.RedirectStandardError = true;
			startInfo.RedirectStandardOutput = true;
			shellProcess = new Process();
			shellProcess.StartInfo = startInfo;
			try
			{
				shellProcess.Start();
				StreamReader sError = shellProcess.StandardError;
				do
				{
					string line = sError.ReadLine();
					// DoEvents pumps the calling thread's Windows Forms messages between lines
					// while ffmpeg runs.
					System.Windows.Forms.Application.DoEvents();
					TimeSpan duration;
					if (line.Contains("Duration: "))
					{
						if (TimeSpan.TryParse(TextUtil.JustAfter(line, "Duration: ", ","), out duration))
							ret = duration.TotalSeconds;
					}
				} while (!sError.EndOfStream);
				shellProcess.WaitForExit();
			}
			catch 
			{ }
			finally
			{
				shellProcess.Dispose();
			}
			return ret;
		}

		/// <summary>
		/// Writes frames as JPEGs into ApplicationSettings.AppData under a fresh GUID prefix and
		/// returns the paths matching that prefix plus three characters and .jpg; duration is the
		/// last Duration line parsed. Failures are wrapped in TelmeLinException.
		/// </summary>
		public string[] CreateThumbnails(string videoFileName, Size thumbnailSize,out TimeSpan duration)
		{
			string identity = Guid.NewGuid().ToString();
			logger.Trace(string.Format("CreateThumbnails fileName='{0}'", videoFileName));
			string pars = string.Format(FFMPEG_THUMBNAILS_CMD_TEMPLATE, videoFileName,thumbnailSize.Width,thumbnailSize.Height,ApplicationSettings.AppData,identity);
			string executablePath = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), FFMPEG_FILE);				
			ProcessStartInfo startInfo = new ProcessStartInfo(executablePath, pars);
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.WorkingDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.StartupPath);
			startInfo.RedirectStandardError = true;
			startInfo.RedirectStandardOutput = true;
			shellProcess = new Process();
			shellProcess.StartInfo = startInfo;
			duration = new TimeSpan(0L);
			try
			{
				shellProcess.Start();
				StreamReader sError = shellProcess.StandardError;
				do
				{
					string line = sError.ReadLine();
					System.Windows.Forms.Application.DoEvents();
					TimeSpan dur;
					if (line.Contains("Duration: "))
					{
						if (TimeSpan.TryParse(TextUtil.JustAfter(line, "Duration: ", ","),out dur))
							duration = dur;
					}
				} while (!sError.EndOfStream);
				shellProcess.WaitForExit();
				if (shellProcess.ExitCode == 0)
				{
					// Files are returned only on exit code 0. Any other exit code gives an empty
					// array, with duration set to whatever was parsed.
					return Directory.GetFiles(ApplicationSettings.AppData, string.Format("{0}???.jpg", identity));
				}
			}
			catch (Exception ex)
			{
				throw new TelmeLinException(LocExtension.GetString("ThumbnailCreationException"),ex);
			}
			finally
			{
				shellProcess.Dispose();
			}
			return new string[0];
		}

		#region IDisposable Members

		/// <summary>
		/// Kills the process last stored in shellProcess; errors such as the process having already
		/// exited are ignored.
		/// </summary>
		public void Dispose()
		{
			if (shellProcess != null)
			{
				try
				{
					shellProcess.Kill();
				}
				catch 
				{ }
			}
		}

		/// <summary>
		/// Like Dispose, then waits for exit and closes the process, ignoring any error.
		/// </summary>
		~VideoConverter()
		{
			if (shellProcess != null)
			{
				try
				{
					shellProcess.Kill();
					shellProcess.WaitForExit();
					shellProcess.Close();
				}
				catch 
				{ }
			}
		}

		#endregion
	}
}
