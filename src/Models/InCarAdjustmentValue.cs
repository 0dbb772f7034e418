/*
 * Pairs a key and label with a value, showing the three brake-bias keys to one decimal and any
 * other key to at most two.
 */
namespace SelreFen.Models;

public sealed record InCarAdjustmentValue(string Key, string Label, double Value)
{
    public string DisplayValue => Key is "dcBrakeBias" or "dcBrakeBiasFine" or "dcPeakBrakeBias"
        ? Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
        : Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
