namespace LorriNix.Contracts;
