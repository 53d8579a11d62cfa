/*
 * Lazily created single instance that builds and holds the conversion profile lists. The
 * constructor fills a fixed simple list, builds the built-in default profiles (more of them when
 * the extra-profiles function is available), loads the advanced list from encrypted .vdp files in
 * the profiles folder, merging in newer defaults, and then resolves favorites from the IDs stored
 * in settings. Favorites must be resolved last because they are looked up in the loaded advanced
 * list. SaveProfiles writes the advanced list back as encrypted XML files. GetConversionString
 * maps a profile's target device to the encoder argument builder for that device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using WPFLocalization;
using NLog;
using VD.Core.Common;

namespace VD.Core.VideoConversion
{
    public class ConversionProfileManager
    {
        /// <summary>
        /// The order is required: LoadProfiles compares files against, and seeds from,
        /// defaultProfiles, so the defaults must exist first. InitFavorites searches
        /// advancedProfilesList, so it must follow loading.
        /// </summary>
        private ConversionProfileManager()
        {
            logger.Trace("ConversionProfileManager");
            InitFixedProfiles();
            InitDefaultProfiles();
            LoadProfiles();
            InitFavorites();
        }
        /// <summary>
        /// Four profiles, two video and two audio, that are always added whatever is on disk.
        /// SaveProfiles writes only the advanced list, so these are never stored in files.
        /// </summary>
        private void InitFixedProfiles()
        {
            // Both video entries set TryOriginal and prefer MP4 streams and differ in resolution,
            // audio bitrate and preferred quality; the audio entries below use the "noVideo" codec
            // with an mp3 container.
            simpleProfilesList.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("FixedProfile_VideoFHD"),
                Identity = "VideoFHD",
                CreationDate = new DateTime(2011, 3, 16),
                FileFormat = "mp4",
                VideoCodec = "libx264",
                AudioCodec = "libmp3lame",
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 196,
                PreferedQuality = (int)VideoQuality.High,
                Width = 1920,
                Height = 1080,
                TryOriginal = true,
                PreferedStreamType = VideoStreamTypes.MP4,
            });
            simpleProfilesList.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("FixedProfile_VideoLQ"),
                Identity = "VideoLQ",
                CreationDate = new DateTime(2011, 3, 16),
                FileFormat = "mp4",
                VideoCodec = "libx264",
                AudioCodec = "libmp3lame",
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 128,
                PreferedQuality = (int)VideoQuality.Normal,
                Width = 426,
                Height = 240,
                TryOriginal = true,
                PreferedStreamType = VideoStreamTypes.MP4
            });
            simpleProfilesList.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("FixedProfile_AudioHQ"),
                Identity = "AudioHQ",
                CreationDate = new DateTime(2011, 3, 16),
                FileFormat = "mp3",
                VideoCodec = "noVideo",
                AudioCodec = "libmp3lame",
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 192,
                PreferedQuality = (int)VideoQuality.Normal
            });
            simpleProfilesList.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("FixedProfile_AudioLQ"),
                Identity = "AudioLQ",
                CreationDate = new DateTime(2011, 3, 16),
                FileFormat = "mp3",
                VideoCodec = "noVideo",
                AudioCodec = "libmp3lame",
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 128,
                PreferedQuality = (int)VideoQuality.Low
            });
        }

        /// <summary>
        /// Each ID from the settings is matched by Identity against the loaded advanced list. IDs
        /// with no match are skipped, and a repeated ID adds the same profile object twice, because
        /// nothing removes duplicates. Favorites share their instances with the advanced list, so a
        /// change made through one list shows in the other.
        /// </summary>
        private void InitFavorites()
        {
            // Both a missing settings list and a null favorites list leave favorites empty.
            if (ApplicationSettings.Instance.FavoriteConversionProfiles != null && favoritesProfilesList != null)
            {
                foreach (var profileID in ApplicationSettings.Instance.FavoriteConversionProfiles)
                {
                    var profile = advancedProfilesList.FirstOrDefault(p => p.Identity == profileID);
                    if (profile != null)
                        favoritesProfilesList.Add(profile);
                }
            }
        }
        /// <summary>
        /// Built-in profiles that act both as the fallback set and as the reference versions for
        /// saved files. CreationDate serves as a version stamp: a default dated later than a saved
        /// profile with the same Identity replaces it during loading.
        /// </summary>
        private void InitDefaultProfiles()
        {
            //Default profiles
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionOriginal"),
                Identity = "VideoOptionOriginal",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "flv",
                TargetDevice = VideoConversionProfile.TargetDevices.Original,
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionAVI"),
                Identity = "VideoOptionAVI",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "avi",
                VideoCodec = "libx264",
                AudioCodec = "libmp3lame",
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 128,
                PreferedQuality = (int)VideoQuality.Normal
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionAVI640"),
                Identity = "VideoOptionAVI640",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "avi",
                VideoCodec = "libx264",
                AudioCodec = "libmp3lame",
                Width = 640,
                Height = 480,
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 128,
                PreferedQuality = (int)VideoQuality.Normal
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionAVI320"),
                Identity = "VideoOptionAVI320",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "avi",
                VideoCodec = "libx264",
                AudioCodec = "libmp3lame",
                Width = 320,
                Height = 240,
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 128,
                PreferedQuality = (int)VideoQuality.Low
            });
            // Same size as the previous entry but with a lower audio bitrate and an explicit video
            // bitrate; it is the only default that sets VideoBitrate.
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionAVI320L"),
                Identity = "VideoOptionAVI320L",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "avi",
                VideoCodec = "libx264",
                AudioCodec = "libmp3lame",
                Width = 320,
                Height = 240,
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 64,
                VideoBitrate = 256,
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionIPhone"),
                Identity = "VideoOptionIPhone",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "mp4",
                TargetDevice = VideoConversionProfile.TargetDevices.iPhone,
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionIPad"),
                Identity = "VideoOptionIPad",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "mp4",
                TargetDevice = VideoConversionProfile.TargetDevices.iPad,
                PreferedQuality = (int)VideoQuality.Normal
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionPSP"),
                Identity = "VideoOptionPSP",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "mp4",
                TargetDevice = VideoConversionProfile.TargetDevices.PSP,
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionNokia800"),
                Identity = "VideoOptionNokia800",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "mp4",
                TargetDevice = VideoConversionProfile.TargetDevices.Nokia,
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionMpeg"),
                Identity = "VideoOptionMpeg",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "mpeg",
                VideoCodec = "mpeg1video",
                AudioCodec = "mp2",
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 128,
                PreferedQuality = (int)VideoQuality.Normal
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionMP3"),
                Identity = "VideoOptionMP3",
                CreationDate = new DateTime(2010, 9, 24),
                FileFormat = "mp3",
                VideoCodec = "noVideo",
                AudioCodec = "libmp3lame",
                TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                AudioBitrate = 128,
                PreferedQuality = (int)VideoQuality.Low
            });

            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOption3GP"),
                Identity = "VideoOption3GP",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "3gp",
                TargetDevice = VideoConversionProfile.TargetDevices.ThreeGP,
                PreferedQuality = (int)VideoQuality.Low
            });
            // The six TV entries differ only in Name, Identity and the Preset value, and none of
            // them sets a codec.
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionVCDP"),
                Identity = "VideoOptionVCDP",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "mpg",
                TargetDevice = VideoConversionProfile.TargetDevices.TV,
                Preset = "pal-vcd",
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionVCDN"),
                Identity = "VideoOptionVCDN",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "mpg",
                TargetDevice = VideoConversionProfile.TargetDevices.TV,
                Preset = "ntsc-vcd",
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionSVCDP"),
                Identity = "VideoOptionSVCDP",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "mpg",
                TargetDevice = VideoConversionProfile.TargetDevices.TV,
                Preset = "pal-svcd",
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionSVCDN"),
                Identity = "VideoOptionSVCDN",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "mpg",
                TargetDevice = VideoConversionProfile.TargetDevices.TV,
                Preset = "ntsc-svcd",
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionDVDP"),
                Identity = "VideoOptionDVDP",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "mpg",
                TargetDevice = VideoConversionProfile.TargetDevices.TV,
                Preset = "pal-dvd",
                PreferedQuality = (int)VideoQuality.Low
            });
            defaultProfiles.Add(new VideoConversionProfile
            {
                Name = LocExtension.GetString("VideoOptionDVDN"),
                Identity = "VideoOptionDVDN",
                CreationDate = new DateTime(2010, 6, 1),
                FileFormat = "mpg",
                TargetDevice = VideoConversionProfile.TargetDevices.TV,
                Preset = "ntsc-dvd",
                PreferedQuality = (int)VideoQuality.Low
            });

            // add extra platform profiles if available
            AddExtraProfiles(defaultProfiles);
        }
        /// <summary>
        /// Adds seven more profiles only when the ExtraProfiles function is reported available. It
        /// runs once at construction into the defaults, and ActivateExtraProfiles calls it again
        /// for the advanced list.
        /// </summary>
        private void AddExtraProfiles(IList<VideoConversionProfile> targetList)
        {
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.ExtraProfiles, false, null))
            {
                targetList.Add(new VideoConversionProfile
                {
                    Name = LocExtension.GetString("VideoOptionWii"),
                    Identity = "VideoOptionWii",
                    CreationDate = new DateTime(2010, 7, 2),
                    FileFormat = "avi",
                    TargetDevice = VideoConversionProfile.TargetDevices.Wii,
                    PreferedQuality = (int)VideoQuality.Normal
                });
                // Same device value as the entry above, so GetConversionString sends this profile
                // down the same branch as that one.
                targetList.Add(new VideoConversionProfile
                {
                    Name = LocExtension.GetString("VideoOptionZune"),
                    Identity = "VideoOptionZune",
                    CreationDate = new DateTime(2010, 7, 2),
                    FileFormat = "avi",
                    TargetDevice = VideoConversionProfile.TargetDevices.Wii,
                    PreferedQuality = (int)VideoQuality.Normal
                });
                targetList.Add(new VideoConversionProfile
                {
                    Name = LocExtension.GetString("VideoOptionXBox360"),
                    Identity = "VideoOptionXBox360",
                    CreationDate = new DateTime(2010, 7, 2),
                    FileFormat = "mp4",
                    TargetDevice = VideoConversionProfile.TargetDevices.XBox360,
                    PreferedQuality = (int)VideoQuality.High
                });
                // The four computer entries from here on differ only in container (mp4 or mkv) and
                // frame size (1280x720 or 1920x1080).
                targetList.Add(new VideoConversionProfile
                {
                    Name = LocExtension.GetString("VideoOptionMP4720"),
                    Identity = "VideoOptionMP4720",
                    CreationDate = new DateTime(2010, 9, 7),
                    FileFormat = "mp4",
                    VideoCodec = "libx264",
                    AudioCodec = "libmp3lame",
                    TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                    AudioBitrate = 128,
                    PreferedQuality = (int)VideoQuality.High,
                    Width = 1280,
                    Height = 720

                });
                targetList.Add(new VideoConversionProfile
                {
                    Name = LocExtension.GetString("VideoOptionMP41080"),
                    Identity = "VideoOptionMP41080",
                    CreationDate = new DateTime(2010, 9, 7),
                    FileFormat = "mp4",
                    VideoCodec = "libx264",
                    AudioCodec = "libmp3lame",
                    TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                    AudioBitrate = 128,
                    PreferedQuality = (int)VideoQuality.High,
                    Width = 1920,
                    Height = 1080

                });
                targetList.Add(new VideoConversionProfile
                {
                    Name = LocExtension.GetString("VideoOptionMKV720"),
                    Identity = "VideoOptionMKV720",
                    CreationDate = new DateTime(2010, 9, 7),
                    FileFormat = "mkv",
                    VideoCodec = "libx264",
                    AudioCodec = "libmp3lame",
                    TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                    AudioBitrate = 128,
                    PreferedQuality = (int)VideoQuality.High,
                    Width = 1280,
                    Height = 720

                });
                targetList.Add(new VideoConversionProfile
                {
                    Name = LocExtension.GetString("VideoOptionMKV1080"),
                    Identity = "VideoOptionMKV1080",
                    CreationDate = new DateTime(2010, 9, 7),
                    FileFormat = "mkv",
                    VideoCodec = "libx264",
                    AudioCodec = "libmp3lame",
                    TargetDevice = VideoConversionProfile.TargetDevices.Computer,
                    AudioBitrate = 128,
                    PreferedQuality = (int)VideoQuality.High,
                    Width = 1920,
                    Height = 1080
                });
            }
        }

        /// <summary>
        /// Appends the extra profiles straight to the advanced list without checking Identity, so
        /// calling it while they are already there adds second copies. The new entries reach disk
        /// only when SaveProfiles runs.
        /// </summary>
        public void ActivateExtraProfiles()
        {
            AddExtraProfiles(advancedProfilesList);
        }

        /// <summary>
        /// Set only after the constructor succeeds. If loading throws, the field stays null, and
        /// the next access to Instance tries the whole construction again.
        /// </summary>
        private static ConversionProfileManager instance;
        public static ConversionProfileManager Instance
        {
            get
            {
                logger.Trace("Instance get");
                if (instance == null)
                    instance = new ConversionProfileManager();
                return instance;
            }
        }

        /// <summary>
        /// Built-in profiles, used while loading and never exposed through a property.
        /// </summary>
        IList<VideoConversionProfile> defaultProfiles = new List<VideoConversionProfile>();
        /// <summary>
        /// The titles are fetched from localization when the field initializers run, which is
        /// before the constructor body.
        /// </summary>
        ConversionProfileList simpleProfilesList = new ConversionProfileList { Title = LocExtension.GetString("OutputType_Simple") };
        ConversionProfileList advancedProfilesList = new ConversionProfileList { Title = LocExtension.GetString("OutputType_Advanced") };
        ConversionProfileList favoritesProfilesList = new ConversionProfileList { Title = LocExtension.GetString("OutputType_Favorites") };

        /// <summary>
        /// Setters swap in a whole new list. Later calls such as SaveProfiles and
        /// ActivateExtraProfiles then work on the replacement.
        /// </summary>
        public ConversionProfileList SimpleProfiles
        {
            get 
            {
                logger.Trace("SimpleProfiles Get");
                return simpleProfilesList; 
            }
            set 
            {
                logger.Trace("SimpleProfiles Set");
                simpleProfilesList = value; 
            }
        }
        public ConversionProfileList AdvancedProfiles
        {
            get 
            {
                logger.Trace("AdvancedProfiles Get");
                return advancedProfilesList; 
            }
            set 
            {
                logger.Trace("AdvancedProfiles Set");
                advancedProfilesList = value; 
            }
        }
        public ConversionProfileList FavoritesProfiles
        {
            get 
            {
                logger.Trace("FavoritesProfiles Get");
                return favoritesProfilesList; 
            }
            set 
            {
                logger.Trace("FavoritesProfiles Set");
                favoritesProfilesList = value; 
            }
        }

        /// <summary>
        /// Uses the defaults alone when the folder has no .vdp files or the
        /// OutputProfilesManagement function is unavailable. Otherwise each file is loaded in turn:
        /// if a default with the same Identity is strictly newer, the default is kept and written
        /// over that file; otherwise the file's profile is kept. Any default newer than the newest
        /// kept profile is then appended. For example, if the newest kept profile is dated
        /// 2010-07-02, the defaults dated 2010-09-24 are appended and those dated 2010-06-01 are
        /// not.
        /// </summary>
        private void LoadProfiles()
        {
            logger.Trace("LoadProfiles");
            try
            {
                string[] files = Directory.GetFiles(ProfilesLocation, "*.vdp");
                // When management is unavailable, existing files are ignored entirely, although
                // they are not deleted.
                if (files == null || files.Length == 0 || !FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.OutputProfilesManagement, false, null))
                {
                    // create default profiles
                    AutogenerateProfiles();
                }
                else
                {
                    // Starts at the minimum date, so when no file yields a profile, every default
                    // counts as new and is appended.
                    DateTime latestProfile = DateTime.MinValue;
                    foreach (var fileName in files)
                    {
                        VideoConversionProfile resultProfile = null;
                        VideoConversionProfile newProfile = LoadProfile(fileName);
                        if (newProfile != null)
                        {
                            // Matches by Identity only. A saved profile whose Identity matches no
                            // default is always kept as loaded.
                            var profile = defaultProfiles.FirstOrDefault(p => p.Identity == newProfile.Identity);
                            // Only a strictly later default wins, so a file whose date equals the
                            // default's keeps the file's contents.
                            if (profile != null && profile.CreationDate > newProfile.CreationDate)
                            {
                                resultProfile = profile;
                                advancedProfilesList.Add(profile);
                                // update file with newer profile
                                SaveProfile(profile, fileName);
                            }
                            else
                            {
                                resultProfile = newProfile;
                                advancedProfilesList.Add(newProfile);
                            }
                        }
                        // A replaced profile raises latestProfile to at least its own date, so the
                        // strictly-greater test below does not append that default a second time.
                        if (resultProfile != null && resultProfile.CreationDate > latestProfile)
                            latestProfile = resultProfile.CreationDate;
                    }
                    // add new profiles
                    var newProfiles = defaultProfiles.Where(p => p.CreationDate > latestProfile);
                    foreach (var profile in newProfiles)
                    {
                        advancedProfilesList.Add(profile);
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure in reading, decrypting or deserializing a single file aborts the
                // whole load and surfaces as a localized TelmeLinException, which also escapes
                // the constructor.
                logger.DebugException("Unable to load conversion profiles", ex);
                throw new TelmeLinException(LocExtension.GetString("ConversionProfileLoadException"), ex);
            }
        }

        /// <summary>
        /// Returns null for a missing or empty file, and such a file is skipped by the caller.
        /// Otherwise the whole stream is decrypted to a string and XML-deserialized. Decryption and
        /// XML errors propagate to LoadProfiles, which aborts the load.
        /// </summary>
        private VideoConversionProfile LoadProfile(string fileName)
        {
            logger.Trace("LoadProfiles");
            VideoConversionProfile resultProfile = null;
            if (File.Exists(fileName))
            {
                using (var fs = new FileStream(fileName, FileMode.Open))
                {
                    if (fs.Length > 0)
                    {
                        EncryptionHelper eh = new EncryptionHelper();
                        string dec = eh.Decrypt(fs);

                        XmlSerializer ser = new XmlSerializer(typeof(VideoConversionProfile));
                        object deserialized = ser.Deserialize(new StringReader(dec));
                        if (deserialized != null)
                        {
                            
                            resultProfile = (VideoConversionProfile)deserialized;
                        }
                    }
                }
            }
            return resultProfile;
        }

        /// <summary>
        /// Deletes every .vdp file first, ignoring failures, and then writes each advanced profile
        /// under its list index padded to two digits plus the formatted name; index 3 gives a name
        /// starting "03_". A file that could not be deleted stays in the folder and is read again
        /// on the next load.
        /// </summary>
        public void SaveProfiles()
        {
            logger.Trace("SaveProfiles");
            // remove previous
            foreach (string fileName in Directory.GetFiles(ProfilesLocation, "*.vdp"))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch { }
            }
            // Simple and favorite profiles are not written; favorites are stored only as IDs in
            // the settings.
            for (int i = 0; i < advancedProfilesList.Count; i++)
            {
                var profile = advancedProfilesList[i];
                var fileName = string.Format("{0:00}_{1}.vdp", i, Utils.FormatFileName(profile.Name));
                SaveProfile(profile, Path.Combine(ProfilesLocation, fileName));
            }
        }
        /// <summary>
        /// Serializes to memory and then encrypts into a file opened with FileMode.Create, which
        /// overwrites any existing file.
        /// </summary>
        private void SaveProfile(VideoConversionProfile profile, string targetFileName)
        {
            logger.Trace("SaveProfile");
            // save profiles to XML file
            MemoryStream stream = new System.IO.MemoryStream();
            XmlSerializer ser = new XmlSerializer(typeof(VideoConversionProfile));
            ser.Serialize(stream, profile);

            using (var fs = new FileStream(targetFileName, FileMode.Create))
            {
                // encrypt profiles before save
                EncryptionHelper eh = new EncryptionHelper();
                // GetBuffer can return a buffer longer than the serialized data, so stream.Length
                // limits encryption to the bytes actually written.
                eh.Encrypt(stream.GetBuffer(), stream.Length, fs);
            }
        }

        /// <summary>
        /// Built from the user's application data folder, a fixed subfolder name and the folder
        /// name from the settings, and the folder is created on first use. If creation fails, the
        /// error is only logged and the path is still returned, so the GetFiles call in the load or
        /// save methods then fails on it.
        /// </summary>
        public static string ProfilesLocation
        {
            get
            {
                logger.Trace("ProfilesLocation get");
                string folder = Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "TelmeLin"), ApplicationSettings.Instance.ProfilesFolder);
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to create profiles folder", ex);
                }
                return folder;
            }
        }

        /// <summary>
        /// Adds the default objects themselves rather than copies, so a change made to an advanced
        /// profile also changes its entry in defaultProfiles.
        /// </summary>
        private void AutogenerateProfiles()
        {
            logger.Trace("AutogenerateProfiles");
            foreach (var profile in defaultProfiles)
            {
                AdvancedProfiles.Add(profile);
            }
        }

        /// <summary>
        /// Dispatches on TargetDevice to the builder for that device. Original and any unlisted
        /// device return null, so callers must handle a null result.
        /// </summary>
        public static string[] GetConversionString(VideoConversionProfile vcp)
        {
            logger.Trace("GetConversionString");

            switch (vcp.TargetDevice)
            {//compound string for encoderString
                case VideoConversionProfile.TargetDevices.Computer: return ConverterOptionsPC.GetConversionString(vcp);
                case VideoConversionProfile.TargetDevices.iPad: return ConverterOptionsIPad.GetConversionString(vcp);
                case VideoConversionProfile.TargetDevices.iPhone: return ConverterOptionsIPod.GetConversionString(vcp);
                case VideoConversionProfile.TargetDevices.Nokia: return ConverterOptionsNokia.GetConversionString(vcp);
                case VideoConversionProfile.TargetDevices.Original: return null;
                case VideoConversionProfile.TargetDevices.PSP: return ConverterOptionsPSP.GetConversionString(vcp);
                // Wii, XBox360 and Zune fill in the file names themselves, so they get back the {0} and {1} slots.
                case VideoConversionProfile.TargetDevices.Wii: return ConverterOptionsWii.GetConversionString(vcp, "{0}", "{1}");
                case VideoConversionProfile.TargetDevices.XBox360: return ConverterOptionsXBox360.GetConversionString(vcp, "{0}", "{1}");
                case VideoConversionProfile.TargetDevices.Zune: return ConverterOptionsZune.GetConversionString(vcp, "{0}", "{1}");
                case VideoConversionProfile.TargetDevices.ThreeGP: return ConverterOptions3GP.GetConversionString(vcp);    // 3GP conversion profile
                case VideoConversionProfile.TargetDevices.TV: return ConverterOptionsTV.GetConversionString(vcp);    // TV conversion profile (ntsc/pal)
                default: return null;
            }
        }

        /// <summary>
        /// Shared by the static members and every instance method.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
