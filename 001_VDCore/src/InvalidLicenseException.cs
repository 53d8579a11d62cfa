namespace VD.Core
{
    /// <summary>
    /// The licence given for activation is not valid for this program.
    /// </summary>
    public class InvalidLicenseException : TelmeLinException
    {
        public InvalidLicenseException(string message)
            : base(message)
        { }
    }
}
