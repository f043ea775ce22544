/*
 * Immutable records describe a product release: its versions, architecture, minimum runtime, and
 * components with their files.
 */
namespace LorriNix.Installation;

public sealed record ProductManifest(int SchemaVersion,string ProductVersion,string BuildVersion,string CompatibilityVersion,string Architecture,string MinimumRuntime,IReadOnlyList<ProductComponent> Components);

public sealed record ProductComponent(string Id,string Version,bool Optional,string GameDependency,IReadOnlyList<ProductFile> Files);
