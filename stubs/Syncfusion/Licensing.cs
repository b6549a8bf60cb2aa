// Stand-in for Syncfusion.Licensing (SyncfusionLicenseProvider), a package not served on NuGet.
// The composition root registers a licence key at start-up; here the call is accepted and
// nothing is validated or stored.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
