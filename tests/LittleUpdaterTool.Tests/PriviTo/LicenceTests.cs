/*
 * Checks the library's licence handling without a valid licence: Init with the placeholder key is
 * refused and leaves the repository and access level closed, a licence string signed with a key
 * made in the test verifies to no access, and loading an EHX stream without a licence throws
 * before reading anything.
 */
using System.Security.Cryptography;
using System.Text;
using PriviTo;
using PriviTo.Abstractions.Enumerations;
using PriviTo.Abstractions.Services;
using PriviTo.JALRAVODevice;
using PriviTo.Services;

namespace LittleUpdaterTool.Tests.PriviTo;

public class LicenceTests
{
    [Fact]
    public void Init_with_the_placeholder_key_refuses_and_the_repository_stays_closed()
    {
        var refusal = Assert.Throws<NotImplementedException>(() => JalravoCommunication.Init("YOUR_LICENSE_KEY"));
        Assert.Contains("not licensed", refusal.Message);
        Assert.Throws<NotImplementedException>(() => JalravoCommunication.CurrentRepository);
        Assert.Equal(LicenseAccessFlags.NONE, JalravoCommunication.ApplicationLicenseAccessLevel);
    }

    [Fact]
    public void A_licence_signed_with_another_key_gives_none()
    {
        // The licence string is the flags number, a colon and the hex RSA-SHA512 signature of an
        // HMAC-SHA256 over the entry assembly name and flags, signed here with a newly generated
        // key.
        var flags = LicenseAccessFlags.DESKTOP_BUILD_ALLOWED | LicenseAccessFlags.LOAD_EHX_STREAMS;
        var applicationName = System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("PriviTo.ApplicationLicense"));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(applicationName + ":" + (int)flags));
        using var otherKey = RSA.Create(2048);
        var signature = otherKey.SignData(hash, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);

        var services = new ApplicationLicenseServices();
        Assert.Equal(LicenseAccessFlags.NONE, services.VerifyLicense((int)flags + ":" + Convert.ToHexString(signature)));
        Assert.Equal(LicenseAccessFlags.NONE, AbstractApplicationLicenseServices.LastComputedLicense);
        // Bad hex after the colon and a string without a colon also give NONE instead of throwing.
        Assert.Equal(LicenseAccessFlags.NONE, services.VerifyLicense("3:not-hex"));
        Assert.Equal(LicenseAccessFlags.NONE, services.VerifyLicense("no licence"));
    }

    [Fact]
    public async Task LoadEhxStream_without_a_licence_throws_and_reads_nothing()
    {
        var device = new WinJalravoSerialDevice("/dev/null-port");
        var stream = new MemoryStream(Encoding.UTF8.GetBytes("<file/>"));

        await Assert.ThrowsAsync<ArgumentException>(() => device.LoadEhxStream(stream, null));
        // Position 0 shows the stream was not read before the refusal.
        Assert.Equal(0, stream.Position);
    }
}
