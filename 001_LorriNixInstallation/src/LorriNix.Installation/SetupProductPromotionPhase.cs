/*
 * Internal promotion phases, from Prepared through PreviousMoved and Promoted to Completed.
 */
namespace LorriNix.Installation;

internal enum SetupProductPromotionPhase { Prepared, PreviousMoved, Promoted, Completed }
