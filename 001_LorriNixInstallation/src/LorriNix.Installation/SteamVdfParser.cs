/*
 * Reads the Steam library folders listed in the Steam root's libraryfolders.vdf. Tokenize turns
 * the text into a flat list of braces and unescaped quoted strings, and ReadLibraryPaths walks
 * that list while tracking brace depth to pick out library paths. The normalized root is the first
 * entry; if the file cannot be read or holds an unterminated string, only the root is returned.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LorriNix.Installation;

public static class SteamVdfParser
{
    /// <summary>
    /// The Steam root and each library that <c>steamapps/libraryfolders.vdf</c> lists, once each: the current form
    /// (<c>"libraryfolders" { "0" { "path" "…" } }</c>) and the older one (<c>"LibraryFolders" { "1" "…" }</c>).
    /// </summary>
    public static IEnumerable<string> ReadLibraryPaths(string steamRoot)
    {
        List<string> libraries = [Path.GetFullPath(steamRoot)];
        IReadOnlyList<string> tokens;
        try { tokens = Tokenize(File.ReadAllText(Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf"))); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException) { return libraries; }
        var depth = 0;
        for (var index = 0; index < tokens.Count; index++)
        {
            if (tokens[index] == "{") { depth++; continue; }
            if (tokens[index] == "}") { depth--; continue; }
            // A string followed by another string is a key/value pair; a string followed by a
            // brace is a section name and is skipped, as is a lone string at the very end.
            if (index + 1 >= tokens.Count || tokens[index + 1] is "{" or "}") continue;
            var value = tokens[++index];
            // In the current form "path" sits inside a numbered entry at depth 2; in the older
            // form a numeric key at depth 1 maps straight to a path, e.g. "1" "D:\Games" directly
            // inside "LibraryFolders".
            var library = depth == 2 && tokens[index - 1].Equals("path", StringComparison.OrdinalIgnoreCase) ||
                depth == 1 && tokens[index - 1].All(char.IsAsciiDigit);
            // Relative paths are ignored, and duplicates are dropped by case-insensitive
            // comparison of full paths, so a library listed twice or equal to the root appears
            // once.
            if (library && Path.IsPathFullyQualified(value) &&
                !libraries.Contains(Path.GetFullPath(value), StringComparer.OrdinalIgnoreCase))
                libraries.Add(Path.GetFullPath(value));
        }
        return libraries;
    }

    internal static IReadOnlyList<string> Tokenize(string text)
    {
        List<string> tokens = [];
        int index = 0;
        while (index < text.Length)
        {
            if (char.IsWhiteSpace(text[index])) { index++; continue; }
            if (text[index] is '{' or '}') { tokens.Add(text[index++].ToString()); continue; }
            // Any other character starts unquoted text that is skipped to the end of its line,
            // which drops // comments and stray words.
            if (text[index] != '"')
            {
                while (index < text.Length && text[index] != '\n') index++;
                continue;
            }
            index++;
            StringBuilder value = new();
            while (index < text.Length && text[index] != '"')
            {
                // Only \" and \\ are unescaped; any other backslash is kept as is, so C:\Games
                // survives unchanged.
                if (text[index] == '\\' && index + 1 < text.Length && text[index + 1] is '"' or '\\')
                {
                    value.Append(text[index + 1]);
                    index += 2;
                    continue;
                }
                value.Append(text[index++]);
            }
            // Running out of text before a closing quote throws FormatException, which
            // ReadLibraryPaths catches.
            if (index >= text.Length) throw new FormatException("Unterminated VDF string.");
            index++;
            tokens.Add(value.ToString());
        }
        return tokens;
    }
}
