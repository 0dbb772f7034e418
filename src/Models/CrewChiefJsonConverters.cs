using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreFen.Models;

/// <summary>
/// Reads a stored Crew Chief enum leniently: its name in any case, an older name, or its number;
/// anything else loads as the settings default. Always writes the name.
/// </summary>
public abstract class LenientEnumJsonConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly T _fallback;
    private readonly Dictionary<string, T> _olderNames;

    protected LenientEnumJsonConverter(T fallback, Dictionary<string, T>? olderNames = null)
    {
        _fallback = fallback;
        _olderNames = new Dictionary<string, T>(olderNames ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var number) && Enum.IsDefined(typeof(T), number))
            return (T)Enum.ToObject(typeof(T), number);
        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString()?.Trim() ?? string.Empty;
            if (_olderNames.TryGetValue(text, out var renamed)) return renamed;
            if (Enum.TryParse<T>(text, true, out var parsed) && Enum.IsDefined(parsed)) return parsed;
        }
        reader.Skip();
        return _fallback;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}

public sealed class CrewChiefChatterLevelJsonConverter : LenientEnumJsonConverter<CrewChiefChatterLevel>
{
    public CrewChiefChatterLevelJsonConverter()
        : base(CrewChiefChatterLevel.Normal, new() { ["Quiet"] = CrewChiefChatterLevel.Off }) { }
}

public sealed class CrewChiefCoachingLevelJsonConverter : LenientEnumJsonConverter<CrewChiefCoachingLevel>
{
    public CrewChiefCoachingLevelJsonConverter() : base(CrewChiefCoachingLevel.Active) { }
}

public sealed class CrewChiefEncouragementLevelJsonConverter : LenientEnumJsonConverter<CrewChiefEncouragementLevel>
{
    public CrewChiefEncouragementLevelJsonConverter() : base(CrewChiefEncouragementLevel.Normal) { }
}

public sealed class CrewChiefVoiceProfileJsonConverter : LenientEnumJsonConverter<CrewChiefVoiceProfile>
{
    public CrewChiefVoiceProfileJsonConverter() : base(CrewChiefVoiceProfile.Deep) { }
}
