/*
 * Builds one read-only display row for a lap from a lap record, converting stored mph speeds and
 * gallon fuel into the units chosen in the app settings and formatting them as text.
 */
using System.Windows;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.ViewModels
{
    public sealed class AnalyzeLapRow
    {
        public int LapNumber { get; }
        public double LapTime { get; }
        public string AverageSpeedDisplay { get; }
        public string MaxSpeedDisplay { get; }
        public double AverageThrottle { get; }
        public double AverageBrake { get; }
        public string FuelUsedDisplay { get; }

        public AnalyzeLapRow(LapRecord lap, AppSettings settings)
        {
            LapNumber = lap.LapNumber;
            LapTime = lap.LapTime;

            // Analysis lap records store raw iRacing MPH internally, but the
            // display follows the app-wide unit setting.
            var kph = settings.SpeedUnit == SpeedUnit.Kph;
            // 1.609344 km per mile, so a 100 mph average shows "160.9 km/h".
            var speedScale = kph ? 1.609344 : 1.0;
            var speedUnit = kph ? "km/h" : "mph";
            AverageSpeedDisplay = $"{lap.AverageSpeedMph * speedScale:0.0} {speedUnit}";
            MaxSpeedDisplay = $"{lap.MaxSpeedMph * speedScale:0.0} {speedUnit}";
            AverageThrottle = lap.AverageThrottle;
            AverageBrake = lap.AverageBrake;

            var litres = settings.FuelUnit == FuelUnit.Liters;
            // 3.785411784 litres per US gallon, so 2 gal shows "7.57 L".
            var fuelDisplay = litres ? lap.FuelUsedGallons * 3.785411784 : lap.FuelUsedGallons;
            // A lap that used zero or less fuel shows a dash instead of "0.00".
            FuelUsedDisplay = lap.FuelUsedGallons > 0 ? $"{fuelDisplay:0.00} {(litres ? "L" : "gal")}" : "—";
        }
    }
}
