/*
 * Option records for the display scale, refresh rate and resolution pickers, each giving a Name
 * built from its own values. Only the scale option is observable, so its Name can be raised again.
 * Refresh rates print with at most one decimal: 59.94 shows as "59.9 Hz" and 60 as "60 Hz".
 */
using StringTables;

namespace PrideRen.App.ViewModels;

public sealed class DisplayScaleOption(uint percentage, bool isRecommended) : Mvvm.ObservableObject
{
    public uint Percentage { get; } = percentage;
    public bool IsRecommended { get; } = isRecommended;
    public string Label => $"{Percentage}{StringTable.Percent}";

    /// <summary>
    /// Raises a change for Name only. Name is computed on every read, so bound views rebuild it
    /// from the current string table.
    /// </summary>
    internal void RaiseLabelChanged() => Raise(nameof(Name));

    public string Name => IsRecommended
        ? $"{Percentage}{StringTable.Recommended}"
        : Label;
}

public sealed class RefreshRateOption(double hertz)
{
    public double Hertz { get; } = hertz;
    public string Label => $"{Hertz:0.#} Hz";
    public string Name => Label;
}

public sealed class ResolutionOption(int width, int height)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public string Label => $"{Width} × {Height}";
    public string Name => Label;
}
