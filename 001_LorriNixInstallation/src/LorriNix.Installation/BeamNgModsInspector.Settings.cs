namespace LorriNix.Installation;

public static partial class BeamNgModsInspector
{
    /// <summary>
    /// Reads the settings' "disableModsAfterUpdate" flag and the "lastVersion" of the game they were last saved by;
    /// null when the file is not one whole JSON object.
    /// </summary>
    internal static BeamNgSettings? ParseSettings(ReadOnlySpan<byte> settingsJson)
    {
        try
        {
            // The byte order mark is stripped first, so a file saved with one still starts with
            // its opening brace.
            var reader = new Utf8JsonReader(WithoutByteOrderMark(settingsJson), ReaderOptions);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return null;
            }

            bool? disableModsAfterUpdate = null;
            string? lastVersion = null;
            // Only top-level properties are visited. Skip steps over nested values as a whole.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var isDisable = reader.ValueTextEquals("disableModsAfterUpdate"u8);
                var isVersion = reader.ValueTextEquals("lastVersion"u8);
                // A known name with the wrong token type, such as "disableModsAfterUpdate": "yes",
                // falls to Skip and stays null.
                reader.Read();
                if (isDisable && reader.TokenType is JsonTokenType.True or JsonTokenType.False)
                {
                    disableModsAfterUpdate = reader.GetBoolean();
                }
                else if (isVersion && reader.TokenType == JsonTokenType.String)
                {
                    lastVersion = reader.GetString();
                }
                else
                {
                    reader.Skip();
                }
            }

            // Partial settings are never returned. If the object is not whole, the result is null.
            return IsWholeObject(ref reader) ? new BeamNgSettings(disableModsAfterUpdate, lastVersion) : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
