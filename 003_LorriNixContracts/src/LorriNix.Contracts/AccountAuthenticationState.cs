namespace LorriNix.Contracts;

/// <summary>Product account authentication state.</summary>
public enum AccountAuthenticationState
{
    /// <summary>No authenticated account is available.</summary>
    SignedOut,

    /// <summary>Sign-in is in progress.</summary>
    SigningIn,

    /// <summary>A valid account session is available.</summary>
    SignedIn,

    /// <summary>Product authentication could not complete.</summary>
    Error
}
