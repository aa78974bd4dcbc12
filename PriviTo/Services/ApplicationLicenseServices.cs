/*
 * Windows hooks for the license service. It supplies the application name that licenses are
 * checked against, an HMAC-SHA256 hash keyed from the base class's hashKey, and RSA verification
 * against a public key built from hex modulus and exponent strings.
 */
using System.Reflection;
using System.Security.Cryptography;
using PriviTo.Abstractions.Services;
using global::Windows.ApplicationModel;

namespace PriviTo.Services;

internal class ApplicationLicenseServices : AbstractApplicationLicenseServices
{
    protected override string ApplicationName
    {
        get
        {
            try
            {
                // Uses the package identity name, and falls back to the entry assembly's name when
                // that call throws, as it does for an app running without package identity.
                return Package.Current.Id.Name;
            }
            catch
            {
                Assembly? assembly = Assembly.GetEntryAssembly();
                var appName = assembly!.GetName().Name;
                return appName!;
            }

        }
    }
        
    

    protected override byte[] hashFunction(byte[] message)
    {
        using (var hmacsha256 = new HMACSHA256(getByteArray(hashKey)))
        {
            return hmacsha256.ComputeHash(message);
        }
    }

    protected override bool verifySignature(byte[] signature, byte[] hash)
    {
        var rsaKeyInfo = new RSAParameters()
        {
            Modulus =  getByteArrayFromHex(PublicKeyAsHexString),
            Exponent = getByteArrayFromHex(Exponent)
        };

         var rsa = RSA.Create();
        using (RSA publicOnlyKey = RSA.Create())
        {
            // The key size in bits follows the modulus length; for example, a 256-byte modulus
            // gives a 2048-bit key.
            publicOnlyKey.KeySize = rsaKeyInfo.Modulus.Length * 8;
            publicOnlyKey.ImportParameters(rsaKeyInfo);
            // VerifyData hashes its input with SHA-512 and checks the signature using PKCS#1 v1.5
            // padding.
            var validSignature = publicOnlyKey.VerifyData(hash, signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            return validSignature;
        }
    }
}
