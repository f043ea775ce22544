/*
 * Internal update transaction phases, from Prepared through to Restarted.
 */
namespace LorriNix.Installation;

internal enum UpdateTransactionPhase { Prepared, ProductStopped, ProductMoved, ProductPromoted, Restarted }
