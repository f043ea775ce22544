using System.IO.Compression;
using LorriNix.Contracts;
using LorriNix.PackageContract;

namespace LorriNix.Installation;

public enum UpdateTransactionStatus { Updated, RolledBack, FailedBeforePromotion }
