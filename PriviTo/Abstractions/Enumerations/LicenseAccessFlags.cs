/*
 * Access rights a licence grants, as combinable bits; NONE grants nothing.
 */
namespace PriviTo.Abstractions.Enumerations
{
    [Flags]
    public enum LicenseAccessFlags
    {
        NONE = 0,
        DESKTOP_BUILD_ALLOWED = 1,
        LOAD_EHX_STREAMS = 2
    }
}
