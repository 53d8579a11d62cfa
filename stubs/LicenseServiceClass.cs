// Stand-in for the client of the licence web service (VD.Core.ActivateWebService), whose server
// can't be had: it always refuses, giving no licence for any serial.
namespace VD.Core.ActivateWebService
{
    public class LicenseServiceClass
    {
        public string GetLicenseFromSerial(string serial)
        {
            return null;
        }
    }
}
