/*
 * The outcome of an update transaction: updated, rolled back, or failed before promotion.
 */
namespace LorriNix.Installation;

public enum UpdateTransactionStatus { Updated, RolledBack, FailedBeforePromotion }
