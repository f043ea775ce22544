using LorriNix.Contracts;
using LorriNix.PackageContract;

namespace LorriNix.Installation;

internal enum UpdateTransactionPhase { Prepared, ProductStopped, ProductMoved, ProductPromoted, Restarted }
