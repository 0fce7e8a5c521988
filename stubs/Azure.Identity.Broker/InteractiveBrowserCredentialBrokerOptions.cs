// STAND-IN: a plain replacement for the Azure.Identity.Broker package, which the registry here
// doesn't serve. It holds only what AzureBlobProvider uses. It does not talk to the Windows
// account broker (WAM): an InteractiveBrowserCredential made with it signs in through the browser,
// as the base options do.
namespace Azure.Identity.Broker;

public class InteractiveBrowserCredentialBrokerOptions : InteractiveBrowserCredentialOptions
{
    /// <param name="parentWindowHandle">The window the broker's prompt would belong to; unused here.</param>
    public InteractiveBrowserCredentialBrokerOptions(IntPtr parentWindowHandle) { }

    /// <summary>Sign in with the account Windows is signed in with, when the broker has one.</summary>
    public bool UseDefaultBrokerAccount { get; set; }
}
