namespace LorriNix.Contracts;

/// <summary>How a game companion update is applied: by swapping a snapshot, or as a second component beside the first.</summary>
public enum GameAdapterUpdatePolicy { SnapshotSwap, DualComponent }
