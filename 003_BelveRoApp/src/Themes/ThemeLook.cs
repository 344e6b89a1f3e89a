/*
 * The interface's look, Midnight (dark) or Soft (light). Apply merges that look's dictionary
 * (Themes/Midnight.xaml or Themes/Soft.xaml) into the application's resources in place of the
 * other one, with the icons beneath it on the first call, then has ThemePalette publish the accent
 * again for the new look and raises Changed when the look changed. Any other name is Midnight. The
 * icons are the Icon* geometries the code looks up, drawn from the Material Design icon set
 * (the Material.Icons package), each under "Icon" and its name there.
 */
using System.Windows;
using System.Windows.Media;
using Material.Icons;

namespace BelveRo.App.Themes;

/// <summary>Which look the interface has, and the resources that make it.</summary>
public static class ThemeLook
{
    public const string Midnight = "Midnight";
    public const string Soft = "Soft";

    /// <summary>The icons the code asks for by key, each an icon of the set (the key without "Icon", else the named one).</summary>
    private static readonly (string Key, MaterialIconKind Kind)[] Icons =
    [
        .. new[]
        {
            "AccountGroup", "AccountSwitch", "AccountTie", "Airplane", "AirplaneClock", "AirplaneTakeoff",
            "AlertCircleOutline", "Anchor", "Bank", "Binoculars", "BookOpenVariant", "BriefcaseOutline", "Calendar",
            "CalendarStar", "CarSports", "CartOutline", "CashMultiple", "ChartBar", "ChartLine", "Check",
            "ClockOutline", "Close", "Cog", "CurrencyUsd", "Doctor", "DramaMasks", "Earth", "FlagCheckered",
            "FlagVariant", "Flask", "GasStation", "Gavel", "GlassFlute", "Golf", "HandHeart", "Handshake", "Hanger",
            "Heart", "HelpCircleOutline", "Home", "Horseshoe", "HospitalBuilding", "HumanMaleBoard",
            "InformationOutline", "Laptop", "MapMarker", "MapMarkerPath", "MedicalBag", "MicrophoneVariant",
            "Mountain", "MovieOpen", "Music", "OfficeBuilding", "Palette", "PalmTree", "Presentation", "Refresh",
            "School", "Send", "Silverware", "StadiumVariant", "Star", "Stethoscope", "Store", "Tennis",
            "TicketConfirmation", "Trophy", "TshirtCrew", "Warehouse", "WeatherCloudy", "WeatherLightning", "Wrench",
        }.Select(name => ("Icon" + name, Enum.Parse<MaterialIconKind>(name))),
        ("IconDice", MaterialIconKind.DiceMultiple),
        ("IconMoon", MaterialIconKind.WeatherNight),
        ("IconSun", MaterialIconKind.WeatherSunny),
        ("IconSailboat", MaterialIconKind.SailBoat),
        ("IconSnowPeak", MaterialIconKind.Snowflake),
    ];

    private static ResourceDictionary? _look;
    private static bool _iconsIn;

    /// <summary>The look in use: Midnight or Soft.</summary>
    public static string Current { get; private set; } = Midnight;

    /// <summary>The look changed.</summary>
    public static event Action? Changed;

    public static void Apply(string look)
    {
        var wanted = string.Equals(look, Soft, StringComparison.OrdinalIgnoreCase) ? Soft : Midnight;
        var changed = wanted != Current;
        Current = wanted;
        if (Application.Current?.Resources is { } resources)
        {
            var merged = resources.MergedDictionaries;
            if (!_iconsIn)
            {
                merged.Insert(0, IconDictionary());
                _iconsIn = true;
            }
            if (_look is not null) merged.Remove(_look);
            _look = new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/BelveRo;component/src/Themes/{wanted}.xaml"),
            };
            merged.Add(_look);
            ThemePalette.ApplyAgain();
        }
        if (changed) Changed?.Invoke();
    }

    private static ResourceDictionary IconDictionary()
    {
        var icons = new ResourceDictionary();
        foreach (var (key, kind) in Icons)
        {
            var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(kind));
            geometry.Freeze();
            icons[key] = geometry;
        }
        return icons;
    }
}
