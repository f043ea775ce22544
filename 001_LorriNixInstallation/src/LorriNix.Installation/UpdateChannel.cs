using System.IO.Compression;
using System.Text.Json;

namespace LorriNix.Installation;

public enum UpdateChannel { Stable, Beta, Dev, Auto }
