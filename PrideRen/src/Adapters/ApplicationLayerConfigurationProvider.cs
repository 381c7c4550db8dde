/*
 * Lets callers on any thread read the automation and preset settings by running each read on the
 * dispatcher's thread. GetSnapshot and HasPresetAutomation both go through InvokeOnUiThread. It
 * runs the delegate at once when already on that thread, and otherwise blocks on Dispatcher.Invoke
 * until the delegate has run there. Only snapshot capture records its thread id, which GetThreadId
 * reports.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using System.Windows.Threading;

namespace Adapters;

/// <summary>应用层对配置仓储的UI线程只读视图。</summary>
internal sealed class ApplicationLayerConfigurationProvider : IApplicationLayerConfigurationProvider
{
    private readonly AppSettings appSettings;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Written only by CaptureSnapshot, so it stays 0 until the first GetSnapshot call;
    /// HasPresetAutomation never updates it.
    /// </summary>
    private int uiThreadId;

    /// <summary>初始化只读配置提供器。</summary>
    public ApplicationLayerConfigurationProvider(
        AppSettings appSettings,
        Dispatcher dispatcher)
    {
        this.appSettings = appSettings;
        this.dispatcher = dispatcher;
    }

    /// <summary>最近一次读取快照时所在的线程标识。</summary>
    internal int GetThreadId() => uiThreadId;

    /// <summary>以一致快照读取自动化和预设。</summary>
    public ApplicationLayerConfigurationSnapshot GetSnapshot()
        => InvokeOnUiThread(CaptureSnapshot);

    /// <summary>判断是否仍有按应用触发器引用预设的自动化。</summary>
    public bool HasPresetAutomation()
        => InvokeOnUiThread(() =>
        {
            // Null presets are skipped, and duplicate ids collapse into one set entry.
            var presetIds = appSettings.Presets
                .Where(static preset => preset is not null)
                .Select(static preset => preset.Id)
                .ToHashSet();

            // True only for an automation with an application trigger whose non-null PresetId
            // matches an existing preset; empty lists or a dangling PresetId give false.
            return appSettings.Automations.Any(automation =>
                automation?.Trigger is ApplicationAutomationTrigger &&
                automation.PresetId is { } presetId &&
                presetIds.Contains(presetId));
        });

    private T InvokeOnUiThread<T>(Func<T> access)
    {
        if (!dispatcher.CheckAccess())
        {
            // Blocks the calling thread until the delegate finishes on the dispatcher thread;
            // exceptions from the delegate propagate to the caller.
            return dispatcher.Invoke(access);
        }

        return access();
    }

    private ApplicationLayerConfigurationSnapshot CaptureSnapshot()
    {
        uiThreadId = Environment.CurrentManagedThreadId;

        // AppSettings只能在UI线程内生成防御性集合，不把可变对象暴露给监听线程。
        return new ApplicationLayerConfigurationSnapshot(
            appSettings.Automations,
            appSettings.Presets);
    }
}
