/*
 * Tests ApplicationLayerRuntime, which picks an automation rule for the foreground application and
 * asks a controller to activate or end that rule's preset layer. In-memory fakes replace its
 * collaborators. Configuration supplies rules and presets, Foreground reports a settable
 * application, Controller records calls and the active layer id, and Grace stores grace timers
 * instead of running them, so a test can fire an expiry by hand. Each evaluation sets the
 * application, requests an evaluation and waits until the runtime is idle, so assertions see a
 * settled state. The last test calls ApplicationAutomationMatcher directly.
 */
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public class ApplicationLayerTests
{
    private static readonly string EditorPath = Path.Combine(Path.GetTempPath(), "apps", "Editor.exe");

    private sealed class Configuration : IApplicationLayerConfigurationProvider
    {
        public List<Automation> Automations { get; } = [];
        public List<Preset> Presets { get; } = [];
        public ApplicationLayerConfigurationSnapshot GetSnapshot() => new(Automations, Presets);
    }

    private sealed class Foreground : IApplicationProcessProvider
    {
        public ApplicationIdentity? Application { get; set; }

        /// <summary>
        /// A null application is reported as resolved but unidentified; anything else counts as
        /// identified.
        /// </summary>
        public ForegroundApplicationResolution ResolveForegroundApplication() =>
            new(Application is null ? ForegroundApplicationResolutionKind.ResolvedUnidentified : ForegroundApplicationResolutionKind.Identified, Application);

        public IReadOnlyList<ApplicationCandidate> GetRunningApplications() => [];
        public ApplicationCandidate DescribeExecutable(string executablePath) => throw new NotSupportedException();
    }

    private sealed class Controller : IApplicationLayerController
    {
        public Guid? ActiveLayerId { get; set; }
        public List<string> Calls { get; } = [];

        public Task ActivateAsync(Guid layerId, Preset preset, CancellationToken cancellationToken = default) => Record($"activate {preset.Name}", layerId);
        public Task DeactivateAsync(CancellationToken cancellationToken = default) => Record("deactivate", null);
        public Task AbandonAsync(CancellationToken cancellationToken = default) => Record("abandon", null);

        /// <summary>
        /// Activation stores the layer id, and deactivate or abandon clear it, so the runtime reads
        /// back the layer it owns or sees none.
        /// </summary>
        private Task Record(string call, Guid? layer)
        {
            Calls.Add(call);
            ActiveLayerId = layer;
            return Task.CompletedTask;
        }
    }

    private sealed class Grace : IApplicationLayerSchedulerRuntime
    {
        public List<(TimeSpan Period, Action Expired)> Timers { get; } = [];
        public int Disposed { get; private set; }

        /// <summary>
        /// No timer ever runs: expiry happens only when a test invokes the stored action. Each
        /// disposal of a returned handle adds one to Disposed.
        /// </summary>
        public IDisposable CreateNoRuleGrace(TimeSpan gracePeriod, Action expired)
        {
            Timers.Add((gracePeriod, expired));
            return new Handle(this);
        }

        private sealed class Handle(Grace owner) : IDisposable
        {
            public void Dispose() => owner.Disposed++;
        }
    }

    private readonly Configuration configuration = new();
    private readonly Foreground foreground = new();
    private readonly Controller controller = new();
    private readonly Grace grace = new();
    private readonly ApplicationLayerRuntime runtime;

    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with empty fakes and a
    /// fresh runtime.
    /// </summary>
    public ApplicationLayerTests() => runtime = new ApplicationLayerRuntime(configuration, foreground, controller, grace);

    /// <summary>
    /// Each rule gets its own preset, named after the rule and referenced by id. The trigger
    /// matches "editor.exe" by name or EditorPath by path, depending on mode.
    /// </summary>
    private Automation Rule(string name, ApplicationMatchMode mode = ApplicationMatchMode.ExecutableName, bool enabled = true)
    {
        var preset = new Preset { Name = name };
        var automation = new Automation
        {
            PresetId = preset.Id,
            IsEnabled = enabled,
            Trigger = new ApplicationAutomationTrigger { MatchMode = mode, ExecutableName = "editor.exe", ExecutablePath = EditorPath },
        };
        configuration.Presets.Add(preset);
        configuration.Automations.Add(automation);
        return automation;
    }

    private Task Evaluate(ApplicationIdentity? application)
    {
        foreground.Application = application;
        runtime.RequestEvaluation();
        return runtime.WaitUntilIdleAsync();
    }

    /// <summary>
    /// The uppercase "EDITOR.EXE" against the rule's "editor.exe" means name matching must ignore
    /// case for these tests to pass.
    /// </summary>
    private static ApplicationIdentity Editor => new("EDITOR.EXE", EditorPath);

    [Fact]
    public async Task The_foreground_application_activates_its_rule_layer_and_the_layer_ends_after_the_no_rule_grace()
    {
        var rule = Rule("coding");

        await Evaluate(Editor);
        Assert.Equal(["activate coding"], controller.Calls);
        Assert.Equal(rule.Id, runtime.ActiveAutomationId);

        // other.exe matches no rule. The layer is not ended at once; instead one grace timer with
        // NoRuleGracePeriod is created.
        await Evaluate(new ApplicationIdentity("other.exe", ""));
        Assert.Equal(["activate coding"], controller.Calls);
        var (period, expired) = Assert.Single(grace.Timers);
        Assert.Equal(ApplicationLayerRuntime.NoRuleGracePeriod, period);

        // Only after the stored expiry fires, and the runtime is idle again, does the deactivate
        // call arrive.
        expired();
        await runtime.WaitUntilIdleAsync();
        Assert.Equal(["activate coding", "deactivate"], controller.Calls);
        Assert.Null(runtime.ActiveAutomationId);
    }

    [Fact]
    public async Task Returning_to_the_application_within_the_grace_keeps_the_layer_and_voids_the_timer()
    {
        Rule("coding");
        await Evaluate(Editor);
        // An unidentified application starts the grace too. Returning to Editor disposes that
        // timer's handle, and the late expiry fired afterwards changes nothing.
        await Evaluate(null);

        await Evaluate(Editor);
        grace.Timers.Single().Expired();
        await runtime.WaitUntilIdleAsync();

        Assert.Equal(["activate coding"], controller.Calls);
        Assert.Equal(1, grace.Disposed);
        Assert.False(runtime.HasPendingGraceState());
    }

    [Fact]
    public async Task A_paused_rule_selects_no_layer()
    {
        Rule("paused", enabled: false);

        await Evaluate(Editor);

        Assert.Empty(controller.Calls);
        Assert.Null(runtime.ActiveAutomationId);
    }

    [Fact]
    public async Task A_layer_held_by_another_owner_is_left_alone()
    {
        Rule("coding");
        // A layer id the runtime did not set counts as another owner's layer, so no activation
        // happens over it.
        controller.ActiveLayerId = Guid.NewGuid();

        await Evaluate(Editor);

        Assert.Empty(controller.Calls);
        Assert.Null(runtime.ActiveAutomationId);
    }

    [Theory]
    [InlineData(ApplicationLayerSuspendMode.Restore, "deactivate")]
    [InlineData(ApplicationLayerSuspendMode.Abandon, "abandon")]
    public async Task Suspending_ends_the_owned_layer_and_stops_evaluation(ApplicationLayerSuspendMode mode, string call)
    {
        Rule("coding");
        await Evaluate(Editor);

        await runtime.SuspendAsync(mode);
        await Evaluate(Editor);

        Assert.Equal(["activate coding", call], controller.Calls);
        Assert.Null(runtime.ActiveAutomationId);
    }

    [Fact]
    public void The_path_rule_beats_the_name_rule_and_disabled_or_other_rules_are_skipped()
    {
        Automation Make(ApplicationMatchMode mode, string name, string path, bool enabled = true) => new()
        {
            IsEnabled = enabled,
            Trigger = new ApplicationAutomationTrigger { MatchMode = mode, ExecutableName = name, ExecutablePath = path },
        };
        // The path rule's path is quoted and uppercase and still has to match EditorPath; the name
        // rule uses mixed case.
        var byPath = Make(ApplicationMatchMode.ExecutablePath, "", $"\"{EditorPath.ToUpperInvariant()}\"");
        var byName = Make(ApplicationMatchMode.ExecutableName, "Editor.EXE", "");
        var disabled = Make(ApplicationMatchMode.ExecutablePath, "", EditorPath, enabled: false);
        var battery = new Automation { Trigger = new BatteryAutomationTrigger() };

        // The path rule wins whatever the list order. With a relative path only the name rule
        // matches. Empty name and path match nothing, and the disabled rule is never chosen.
        Assert.Same(byPath, ApplicationAutomationMatcher.SelectBestMatch([byPath, byName, disabled, battery], "editor.exe", EditorPath));
        Assert.Same(byPath, ApplicationAutomationMatcher.SelectBestMatch([byName, byPath], "editor.exe", EditorPath));
        Assert.Same(byName, ApplicationAutomationMatcher.SelectBestMatch([byName, byPath], "editor.exe", "relative/Editor.exe"));
        Assert.Null(ApplicationAutomationMatcher.SelectBestMatch([byName, disabled], "", ""));
    }
}
