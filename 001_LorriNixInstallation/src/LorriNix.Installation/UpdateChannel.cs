/*
 * Lists update channels; Stable is zero, so it is the default value.
 */
namespace LorriNix.Installation;

public enum UpdateChannel { Stable, Beta, Dev, Auto }
