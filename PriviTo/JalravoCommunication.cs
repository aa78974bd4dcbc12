/*
 * Static entry point that must be given a license before the device repository can be used. Init
 * verifies the license, requires the desktop-build flag, and stores both the license level and the
 * license string. CurrentRepository then builds the repository lazily on first access, and the
 * factory checks the stored level again. Simulation devices can be created without any
 * initialisation.
 */
using System;
using PriviTo.Abstractions;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.Abstractions.JALRAVODevice.Common;
using PriviTo.Abstractions.JALRAVODeviceRepository;
using PriviTo.Abstractions.Enumerations;
using PriviTo.JALRAVODeviceRepository;
using PriviTo.Services;

namespace PriviTo
{
    public class JalravoCommunication
    {

        private static Lazy<IJalravoDeviceRepository>? _deviceRepositoryLazy = null;
        public static IJalravoDeviceRepository CurrentRepository
        {
            get
            {
                // If Init was never called, this is null and NotInitialized is thrown; a license
                // failure inside the factory surfaces here as the factory's own exception.
                var repo = _deviceRepositoryLazy?.Value;
                if (repo == null)
                {
                    throw NotInitialized();
                }
                return repo;
            }
        }

        public static void Init(string license)
        {
            // With PublicationOnly, concurrent first readers may each run the factory but only one
            // result is published, and a factory exception is not cached, so a later read tries
            // again. The Lazy is replaced before verification, so each Init call discards any
            // repository built earlier.
            _deviceRepositoryLazy = new Lazy<IJalravoDeviceRepository>(createJalravoDeviceRepository, System.Threading.LazyThreadSafetyMode.PublicationOnly);
            ApplicationLicenseServices applicationLicenseServices = new ApplicationLicenseServices();

            var applicationLicenseAccessLevel = applicationLicenseServices.VerifyLicense(license);
            // Both a NONE level and a level without DESKTOP_BUILD_ALLOWED are rejected; for
            // example, a level carrying only other flags gives zero when ANDed with that flag and
            // throws.
            if (applicationLicenseAccessLevel == LicenseAccessFlags.NONE)
            {
                throw NotLicensedForCurrentApp();
            }
            else if ((applicationLicenseAccessLevel & LicenseAccessFlags.DESKTOP_BUILD_ALLOWED) == 0)
            {
                throw NotLicensedForCurrentApp();
            }

            // These values are stored only after both checks pass, and the factory reads them when
            // the repository is first requested.
            _applicationLicenseAccessLevel = applicationLicenseAccessLevel;
            _licenseString = license;
        }

        private static LicenseAccessFlags _applicationLicenseAccessLevel = LicenseAccessFlags.NONE;

        private static string _licenseString = "";

        public static LicenseAccessFlags ApplicationLicenseAccessLevel => _applicationLicenseAccessLevel;

        private static IJalravoDeviceRepository createJalravoDeviceRepository()
        {
            if (ApplicationLicenseAccessLevel == LicenseAccessFlags.NONE)
            {
                throw NotLicensedForCurrentApp();
            } 
            else if ((ApplicationLicenseAccessLevel & LicenseAccessFlags.DESKTOP_BUILD_ALLOWED) == 0)
            {
                throw NotLicensedForCurrentApp();
            }
            return new JalravoDeviceRepository(_licenseString);
        }


        public static IJalravoSimulationDevice CreateSimulationDevice()
        {
            return new JalravoSimulationDevice();
        }

        internal static Exception NotInitialized()
            => new NotImplementedException("JalravoCommubications has not been initialized. Call PriviTo.JalravoCommunication.Init(\"<LICENSE\") before all other implementations.");

        internal static Exception NotImplementedInReferenceAssembly()
            => new NotImplementedException("This functionality is not implemented in the portable version of this assembly.  You should reference the JALRAVOCommunicationsAPI NuGet package from your main application project in order to reference the platform-specific implementation.");

        internal static Exception NotLicensedForCurrentApp()
            => new NotImplementedException(
                "The license is not valid or this App is not licensed for this library. Initialize the license by calling JALRAVOCommunications.Init(string), or change the app package or bundle name to match the license.");

    }
}
