global using System.Security.Cryptography;
global using System.Text.Json;
global using LorriNix.Contracts;
global using LorriNix.PackageContract;
