using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorriNix.Contracts;
using LorriNix.PackageContract;

namespace LorriNix.Installation;

internal enum SetupProductPromotionPhase { Prepared, PreviousMoved, Promoted, Completed }
