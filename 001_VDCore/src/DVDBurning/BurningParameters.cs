namespace VD.Core.DVDBurning
{
    /// <summary>
    /// The disc recorder a burn goes to.
    /// </summary>
    public class BurningDevice
    {
    }

    /// <summary>
    /// One burn: the authored DVD-Video folder and where it goes, a recorder (Device) or an image
    /// file (ImageFile), under the disc title.
    /// </summary>
    public class BurningParameters
    {
        public BurningDevice Device { get; set; }
        public string DiscTitle { get; set; }
        public bool EjectAtEnd { get; set; }
        public string SourceFolder { get; set; }
        public string ImageFile { get; set; }
    }
}
