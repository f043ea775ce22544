namespace LorriNix.PackageContract;

/// <summary>One file of a product component: its path in the package, where it is installed, and its SHA-256.</summary>
public sealed record ProductFile(string Source, string Destination, string Sha256);
