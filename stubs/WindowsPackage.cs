// Stand-in for Windows.ApplicationModel.Package, the Windows app-package identity of the host.
// This process has no package identity, so Package.Current throws as it does on Windows for an
// unpackaged process.
namespace Windows.ApplicationModel;

public sealed class Package
{
    public static Package Current => throw new InvalidOperationException("The process has no package identity.");

    public PackageId Id { get; } = new();
}

public sealed class PackageId
{
    public string Name { get; } = "";
}
