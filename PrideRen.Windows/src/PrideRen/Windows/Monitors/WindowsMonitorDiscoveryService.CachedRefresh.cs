using App.Displays;
using PrideRen.Core.Models;

namespace PrideRen.Windows.Monitors;

public sealed partial class WindowsMonitorDiscoveryService
{
    /// <summary>
    /// A matching pass over a monitor whose capabilities are cached: the capability string is not
    /// requested again, only the enabled features it advertised (brightness always) and the input
    /// are read. A feature or input that cannot be read keeps its cached value; the layout comes
    /// from the current display.
    /// </summary>
    private MonitorSnapshot RefreshWithCachedCapabilities(DisplayPathBuffer externalRoute, MonitorTarget target, MonitorIdentity identity, MonitorSnapshot cached)
    {
        var cachedFeatures = cached.Capabilities.AdjustableFeatures;
        var codes = FilterFeatureCodes(GetEnabledFeatureCodes(identity), cachedFeatures.Select(static feature => feature.Code).ToHashSet());
        var features = cachedFeatures.ToList();
        foreach (var code in codes.Order())
        {
            if (!TryReadFeature(externalRoute, target, code, out var value, out var maximum))
                continue;
            var index = features.FindIndex(feature => feature.Code == code);
            var feature = WithFeatureValues(index < 0 ? null : features[index], code, value, maximum);
            if (index < 0)
                features.Insert(0, feature);
            else
                features[index] = feature;
        }

        var inputValue = TryReadSetting(externalRoute, target, RfVcpInputSource, out var inputReadable);
        byte? currentInput = inputReadable
            ? inputValue is uint rawInput && rawInput <= 255u ? (byte)rawInput : null
            : cached.CurrentInput;
        return cached with
        {
            Identity = identity,
            Capabilities = cached.Capabilities with { AdjustableFeatures = features, Diagnostic = null },
            Brightness = features.FirstOrDefault(static feature => feature.Code == RfVcpBrightness)?.Percentage,
            CurrentInput = currentInput,
            RouteKey = target.DeviceName,
            PhysicalIndex = target.PhysicalIndex,
            Bounds = target.Bounds,
            DiagonalInches = target.Route?.GetDiagonalInches(),
            ConnectorTechnology = target.Route?.GetConnector() ?? ConnectorTechnology.Unknown,
            IsPrimary = target.IsPrimary,
            DisplayScale = target.Route?.DisplayScale,
            RefreshRates = target.Route?.RefreshRates,
            RefreshRateHertz = target.Route?.RefreshRates?.CurrentHertz,
            Resolution = target.Route?.Resolution,
            DisplayModes = target.Route?.DisplayModes,
            IsTransientDiagnostic = false
        };
    }
}
