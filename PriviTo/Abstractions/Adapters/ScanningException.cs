/*
 * Exception for scan failures; its constructor is internal, so only this assembly creates it.
 */
namespace PriviTo.Abstractions.Adapters;

public class ScanningException : Exception
{
	internal ScanningException(string message) : base(message)
	{

	}
}
