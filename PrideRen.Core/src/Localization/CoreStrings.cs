// Holders of the core library's hidden strings. Each member returns its own name as a neutral
// placeholder; the window placement zone members are ids, not text, and return the zone ids.
using PrideRen.Core.Models;

namespace PrideRen.Core.Localization
{
    internal static class Words
    {
        public static string UnsupportedFeature() => nameof(UnsupportedFeature);
        public static string Feature() => nameof(Feature);
        public static string Unsupported() => nameof(Unsupported);
    }

    internal static class Strings
    {
        public static string WindowPlacementZoneFull => WindowPlacementZones.FullWorkArea;
        public static string WindowPlacementZoneLeft => WindowPlacementZones.LeftHalf;
        public static string WindowPlacementZoneRight => WindowPlacementZones.RightHalf;
        public static string WindowPlacementDisplayNameUnknownApplication => nameof(WindowPlacementDisplayNameUnknownApplication);
        public static string WindowPlacementFailureOperationFailed => nameof(WindowPlacementFailureOperationFailed);
    }
}

namespace PrideRen.Core.Models
{
    internal static class ApplicationText
    {
        public const string WindowPlacementZoneFull = WindowPlacementZones.FullWorkArea;
        public const string WindowPlacementZoneLeft = WindowPlacementZones.LeftHalf;
        public const string WindowPlacementZoneRight = WindowPlacementZones.RightHalf;
    }
}

namespace PrideRen.Core.Services
{
    internal static class AppStrings
    {
        public static string SharedWindowHost1() => nameof(SharedWindowHost1);
        public static string SharedWindowHost2() => nameof(SharedWindowHost2);
        public static string SharedWindowHost3() => nameof(SharedWindowHost3);
        public static string SharedWindowHost4() => nameof(SharedWindowHost4);
        public static string SharedWindowHost5() => nameof(SharedWindowHost5);
        public static string SharedWindowHost6() => nameof(SharedWindowHost6);
        public static string NoOpLaunchMessage() => nameof(NoOpLaunchMessage);
        public static string UnsupportedIdentityLaunchMessage() => nameof(UnsupportedIdentityLaunchMessage);
    }

    internal static class RuntimeErrorMessages
    {
        public static string HdrUnsupported() => nameof(HdrUnsupported);
        public static string HdrProbed() => nameof(HdrProbed);
        public static string NvidiaVibranceUnsupported() => nameof(NvidiaVibranceUnsupported);
        public static string NvidiaVibranceProbed() => nameof(NvidiaVibranceProbed);
    }

    internal static class Loc
    {
        public static string SolarCityParis => nameof(SolarCityParis);
        public static string SolarCityLyon => nameof(SolarCityLyon);
        public static string SolarCityMarseille => nameof(SolarCityMarseille);
        public static string SolarCityBrussels => nameof(SolarCityBrussels);
        public static string SolarCityGeneva => nameof(SolarCityGeneva);
        public static string SolarCityLondon => nameof(SolarCityLondon);
        public static string SolarCityBerlin => nameof(SolarCityBerlin);
        public static string SolarCityMunich => nameof(SolarCityMunich);
        public static string SolarCityAmsterdam => nameof(SolarCityAmsterdam);
        public static string SolarCityMadrid => nameof(SolarCityMadrid);
        public static string SolarCityBarcelona => nameof(SolarCityBarcelona);
        public static string SolarCityRome => nameof(SolarCityRome);
        public static string SolarCityMilan => nameof(SolarCityMilan);
        public static string SolarCityNewYork => nameof(SolarCityNewYork);
        public static string SolarCityLosAngeles => nameof(SolarCityLosAngeles);
        public static string SolarCityMontreal => nameof(SolarCityMontreal);
        public static string SolarCityTokyo => nameof(SolarCityTokyo);
        public static string SolarCitySydney => nameof(SolarCitySydney);
    }
}

namespace cn
{
    internal static class en
    {
        public static string cj() => nameof(cj);
        public static string cK() => nameof(cK);
    }
}

namespace ea
{
    internal static class gp
    {
        public static string EO() => nameof(EO);
        public static string Eq() => nameof(Eq);
    }
}
