namespace DRALATO.BlobDrive.Core;

/// <summary>The provider can't get a token without the user signing in again.</summary>
public sealed class SignInRequiredException(string message, Exception? inner) : Exception(message, inner);
