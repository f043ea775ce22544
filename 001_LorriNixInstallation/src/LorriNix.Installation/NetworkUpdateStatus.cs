/*
 * Reports a network update check as either up to date or available.
 */
namespace LorriNix.Installation;

public enum NetworkUpdateStatus { UpToDate, Available }
