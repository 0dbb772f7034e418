namespace SelreFen.Services;

/// <summary>
/// iRacing emits several free-form race labels (for example Race,
/// RaceFeature, Feature Race, D2 Race, and league-specific B/C-Main names).
/// Keep app analytics and filters on a small stable vocabulary instead of
/// maintaining an exact-string allow-list that falls behind the server.
/// </summary>
public static class SessionTypeClassifier
{
    public static bool IsRace(string? sessionType)
    {
        var value = Normalize(sessionType);
        if (value.Length == 0) return false;

        // Practice/qualifying containing the word "Race" is not a race row.
        if (value.Contains("practice") ||
            value.Contains("qual") ||
            value.Contains("warmup") ||
            value.Contains("test") ||
            value.Contains("time trial") ||
            value.Contains("lone"))
            return false;

        // Race must be a whole word at the start or after a space, or the run-together
        // "RaceFeature", so labels like "Feature Race" and "race 2" match but "Racetrack" does not.
        return value == "race" || value.Contains(" race") || value.StartsWith("race ") || value.StartsWith("racefeature");
    }

    public static string Bucket(string? sessionType)
    {
        var value = Normalize(sessionType);
        // Race is checked first, so a label only reaches the other buckets if it is not a race.
        // Any label nothing matches, including an empty one, falls into OTHER.
        if (IsRace(value)) return "RACE";
        if (value.Contains("qual")) return "QUALIFYING";
        if (value.Contains("practice") || value.Contains("warmup")) return "PRACTICE";
        if (value.Contains("test") || value.Contains("lone")) return "TEST";
        if (value.Contains("time trial")) return "TIME TRIAL";
        return "OTHER";
    }

    public static bool Matches(string? sessionType, string? filter)
    {
        // Filters are compared without regard to case, and a blank or null filter means ALL.
        var selected = string.IsNullOrWhiteSpace(filter) ? "ALL" : filter.Trim().ToUpperInvariant();
        return selected == "ALL" || Bucket(sessionType) == selected;
    }

    private static string Normalize(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();
}
