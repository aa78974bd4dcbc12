using System.Text;
using PriviTo.Abstractions.Enumerations;

namespace PriviTo.Abstractions.Services
{
    /// <summary>
    /// A licence is "&lt;access flags as a number&gt;:&lt;signature in hex&gt;". The signature is
    /// RSA over the HMAC of the application name and those flags, checked with the public key
    /// below; only the holder of its private half can make one.
    /// </summary>
    internal abstract class AbstractApplicationLicenseServices
    {
        protected abstract string ApplicationName { get; }

        protected abstract byte[] hashFunction(byte[] message);

        protected abstract bool verifySignature(byte[] signature, byte[] hash);

        protected string hashKey => "PriviTo.ApplicationLicense";

        protected string PublicKeyAsHexString =>
            "B09D0A5B0BB948EF9C308A3256497886DEAE17B076B327D77100CD6974AFC7583E51F12045636B399ACA9E15E2A605F5F9A71A289B052A89326A480B2C782947322E2E7F94E29BD1FA3D2F7B5B76D7B7BD31C160F09FB1D71A969AB6CC4F046FFD9C3E7B6709935EBD473CDEF84C11ACBAD2369818F7AED7AF17453E60A02B624BC692D76B09F944922C31CE28484D8907C13F2149B798A73312F1E9E939D9DE84A3D158C068DD47A32F5C1BD1B4FC2166FAF45B52AFC9EB0EFC6EC77D1BD7D5C4C8EDAC0762B9FA534D6BA6A668E02D3222E9975BBC947ABD3C63B59BAC4938B8ED8F47EBA34C515531B20CC0EBD32925E4DEEDCEEFC78A2333164E354CAA87";

        protected string Exponent => "010001";

        /// <summary>
        /// The access flags of the last licence checked, NONE until one verifies.
        /// </summary>
        public static LicenseAccessFlags LastComputedLicense { get; private set; } = LicenseAccessFlags.NONE;

        /// <summary>
        /// Returns the licence's flags when its signature verifies, and NONE otherwise, a malformed
        /// licence included.
        /// </summary>
        public LicenseAccessFlags VerifyLicense(string license)
        {
            var flags = LicenseAccessFlags.NONE;
            var parts = (license ?? "").Split(':');
            try
            {
                if (parts.Length == 2 && int.TryParse(parts[0], out var claimed))
                {
                    var hash = hashFunction(getByteArray(ApplicationName + ":" + claimed));
                    if (verifySignature(getByteArrayFromHex(parts[1]), hash))
                        flags = (LicenseAccessFlags)claimed;
                }
            }
            catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
            {
                flags = LicenseAccessFlags.NONE;
            }

            LastComputedLicense = flags;
            return flags;
        }

        protected static byte[] getByteArray(string text) => Encoding.UTF8.GetBytes(text);

        protected static byte[] getByteArrayFromHex(string hex) => Convert.FromHexString(hex);
    }
}
