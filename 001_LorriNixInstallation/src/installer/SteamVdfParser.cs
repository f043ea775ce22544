using System;
using System.Collections.Generic;
using System.Text;

namespace LorriNix.Installation;

public static class SteamVdfParser
{
    internal static IReadOnlyList<string> Tokenize(string text)
    {
        List<string> tokens = [];
        int index = 0;
        while (index < text.Length)
        {
            if (char.IsWhiteSpace(text[index])) { index++; continue; }
            if (text[index] is '{' or '}') { tokens.Add(text[index++].ToString()); continue; }
            if (text[index] != '"')
            {
                while (index < text.Length && text[index] != '\n') index++;
                continue;
            }
            index++;
            StringBuilder value = new();
            while (index < text.Length && text[index] != '"')
            {
                if (text[index] == '\\' && index + 1 < text.Length && text[index + 1] is '"' or '\\')
                {
                    value.Append(text[index + 1]);
                    index += 2;
                    continue;
                }
                value.Append(text[index++]);
            }
            if (index >= text.Length) throw new FormatException("Unterminated VDF string.");
            index++;
            tokens.Add(value.ToString());
        }
        return tokens;
    }
}
