/*
 * Signals a failed bootloader step; its constructor is internal, so only this assembly can create
 * it.
 */
namespace PriviTo.Abstractions.Services;

public class RALinkException : Exception {
    internal RALinkException(string message) : base(message) {
    }
}
