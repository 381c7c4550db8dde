using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;

namespace PrideRen.Core.Services;

/// <summary>
/// Lays presets over the displays' own state. Each layer claims the keys its preset writes; per
/// key, the claim of the highest priority controls the value (the newer one on a tie). The first
/// claim on a key reads its baseline through <see cref="IStateLayerIo"/> before anything is
/// written, and the key goes back to it once the last claim ends. All writes carry
/// <see cref="WriteOrigin.Layer"/>; the journal tells later writes by others apart.
/// </summary>
public sealed class StateLayerCoordinator
{
    private readonly IStateLayerIo io;
    private readonly IWriteJournal? journal;
    private readonly PresetKeyResolver resolver;
    private readonly SemaphoreSlim gate = new(1, 1);
    // Guards the two maps; each operation runs under the gate, and GetLayer reads under this lock.
    private readonly object sync = new();
    private readonly Dictionary<Guid, Layer> layers = [];
    private readonly Dictionary<WriteKey, Slot> slots = [];
    private long activations;

    public StateLayerCoordinator(IStateLayerIo io, IWriteJournal? journal, PresetKeyResolver? resolver = null)
    {
        this.io = io;
        this.journal = journal;
        this.resolver = resolver ?? new PresetKeyResolver();
    }

    /// <summary>The layer as it stands, or null when the coordinator holds no layer of that id.</summary>
    public StateLayerSnapshot? GetLayer(Guid layerId)
    {
        lock (sync)
        {
            return layers.TryGetValue(layerId, out var layer) ? Snapshot(layer) : null;
        }
    }

    public Task<StateLayerActivationResult> ActivateAsync(
        Guid layerId,
        StateLayerPriority priority,
        Preset preset,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken cancellationToken = default)
        => ActivateAsync(layerId, priority, StateLayerTopologyRetention.None, preset, snapshots, cancellationToken);

    /// <summary>
    /// Claims the preset's layer-eligible keys and writes those the layer comes to control. Keys
    /// that are applied once are written without a claim; the rest are only reported. The layer
    /// stays only while it holds a key, and is then active.
    /// </summary>
    public async Task<StateLayerActivationResult> ActivateAsync(
        Guid layerId,
        StateLayerPriority priority,
        StateLayerTopologyRetention retention,
        Preset preset,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Layer? layer = null;
        try
        {
            lock (sync)
            {
                if (layers.ContainsKey(layerId))
                {
                    throw new InvalidOperationException($"State layer {layerId} is already active.");
                }

                layer = new Layer(layerId, preset.Id, priority, retention, ++activations);
                // Registered before the first await, so keys claimed before a failure stay
                // reachable through Deactivate and Abandon.
                layers.Add(layerId, layer);
            }

            var results = new List<StateLayerActivationKeyResult>();
            var entries = resolver.Resolve(preset, snapshots).Entries;
            // Where assignments of the preset set one key twice, the later one wins, as in an apply.
            var lastWrites = entries.Where(entry => entry.Write is not null).GroupBy(entry => entry.Write!.Key).Select(group => group.Last()).ToHashSet();
            foreach (var entry in entries)
            {
                if (entry.Write is { } write)
                {
                    if (!lastWrites.Contains(entry))
                    {
                        continue;
                    }

                    results.Add(await ApplyWriteAsync(layer, write, snapshots, cancellationToken).ConfigureAwait(false));
                }
                else if (entry is { IsSuppressed: true, Assignment: VcpDiscreteAssignment discrete, Issue: { } issue })
                {
                    results.Add(new StateLayerActivationKeyResult(
                        new WriteKey(issue.MonitorId, SettingKind.Vcp, discrete.Code), null, StateLayerEligibility.VcpDiscrete,
                        StateLayerBaselineStatus.NotAttempted, null, StateLayerApplyStatus.NotApplied, false, issue.Message));
                }
            }

            return new StateLayerActivationResult(layerId, preset.Id, results, layer.Claims.Count > 0);
        }
        finally
        {
            lock (sync)
            {
                if (layer is { Claims.Count: 0 })
                {
                    layers.Remove(layerId);
                }
            }

            gate.Release();
        }
    }

    /// <summary>
    /// Ends the layer: each key it controls goes to the next layer's value, or back to its
    /// baseline. The layer is gone afterwards, whatever the restores gave.
    /// </summary>
    public Task<StateLayerDeactivationResult> DeactivateAsync(Guid layerId, CancellationToken cancellationToken = default)
        => DeactivateCoreAsync(layerId, null, cancellationToken);

    /// <summary>
    /// Like <see cref="DeactivateAsync"/>, but a key whose restore failed, or whose display is not
    /// among the snapshots, stays with the layer as pending; calling again retries those keys.
    /// </summary>
    public Task<StateLayerDeactivationResult> DeactivateRetainingFailedRestoresAsync(
        Guid layerId,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken cancellationToken = default)
        => DeactivateCoreAsync(layerId, snapshots, cancellationToken);

    /// <summary>
    /// Drops the layer without writing anything and returns it as it stood, or null when unknown.
    /// A lower layer that takes over a key is marked not applied, since its value was never written.
    /// </summary>
    public async Task<StateLayerSnapshot?> AbandonAsync(Guid layerId, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (sync)
            {
                if (!layers.TryGetValue(layerId, out var layer))
                {
                    return null;
                }

                var snapshot = Snapshot(layer);
                foreach (var claim in layer.Claims.ToArray())
                {
                    DropClaim(claim, unwritten: true);
                }

                layers.Remove(layerId);
                return snapshot;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Sorts every claimed key by whether its display is among the snapshots. Keys of a missing
    /// display are retained by layers that keep pending restores and dropped from the others; a
    /// layer left with no key is removed.
    /// </summary>
    public async Task<StateLayerTopologyResult> ReconcileTopologyAsync(
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var dropped = new List<WriteKey>();
            var remaining = new List<WriteKey>();
            var retained = new List<WriteKey>();
            lock (sync)
            {
                foreach (var claim in layers.Values.SelectMany(layer => layer.Claims).ToArray())
                {
                    if (FindMonitor(snapshots, claim.Key) is not null)
                    {
                        remaining.Add(claim.Key);
                    }
                    else if (claim.Layer.Retention == StateLayerTopologyRetention.Retain)
                    {
                        retained.Add(claim.Key);
                    }
                    else
                    {
                        dropped.Add(claim.Key);
                        DropClaim(claim, unwritten: true);
                    }
                }

                foreach (var empty in layers.Values.Where(layer => layer.Claims.Count == 0).ToArray())
                {
                    layers.Remove(empty.Id);
                }
            }

            return new StateLayerTopologyResult(dropped.Distinct().ToArray(), remaining.Distinct().ToArray(), retained.Distinct().ToArray());
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Weighs a preset apply against the layers. A key the apply did write, and that no one wrote
    /// since, is handled by its controlling layer: a user's value overrides the layer until it
    /// ends; another origin's value becomes the key's baseline and the layer writes its own value
    /// again. The layers' own applies are ignored.
    /// </summary>
    public async Task<StateLayerObservationResult> HandlePresetAppliedAsync(
        PresetAppliedNotification notification,
        CancellationToken cancellationToken = default)
    {
        if (notification.Origin == WriteOrigin.Layer)
        {
            return new StateLayerObservationResult(notification.PresetId, notification.Origin, [], wasIgnored: true);
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var results = new List<StateLayerObservationKeyResult>();
            foreach (var applied in notification.Keys)
            {
                results.Add(await ObserveAsync(applied, notification.Origin, cancellationToken).ConfigureAwait(false));
            }

            return new StateLayerObservationResult(notification.PresetId, notification.Origin, results);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<StateLayerObservationKeyResult> ObserveAsync(
        PresetAppliedKeySnapshot applied,
        WriteOrigin origin,
        CancellationToken cancellationToken)
    {
        Claim? controller;
        lock (sync)
        {
            controller = slots.GetValueOrDefault(applied.Key)?.Controller;
        }

        if (controller is null)
        {
            return new(applied.Key, StateLayerObservationKeyStatus.NotOwned);
        }

        if (applied.After is not { } after || applied.Before?.Sequence >= after.Sequence)
        {
            return new(applied.Key, StateLayerObservationKeyStatus.Unattributed, "the apply recorded no write for this key");
        }

        if (journal?.Last(applied.Key)?.Sequence != after.Sequence)
        {
            return new(applied.Key, StateLayerObservationKeyStatus.ForeignState, "the key was written again after the apply");
        }

        if (Equals(after.Value, controller.Desired))
        {
            controller.Slot.Fence = after.Sequence;
            return new(applied.Key, StateLayerObservationKeyStatus.AlreadyDesired);
        }

        // The user's write stays newer than the layers' fence, so the key reads as overridden.
        if (origin == WriteOrigin.User)
        {
            return new(applied.Key, StateLayerObservationKeyStatus.UserOverride);
        }

        controller.Slot.Baseline = after.Value;
        controller.Slot.Fence = after.Sequence;
        if (controller.ApplyStatus is not (StateLayerApplyStatus.Applied or StateLayerApplyStatus.Confirmed))
        {
            return new(applied.Key, StateLayerObservationKeyStatus.Adopted);
        }

        var write = await io.WriteAsync(applied.Key, controller.Desired, controller.Transition, WriteOrigin.Layer, null, cancellationToken).ConfigureAwait(false);
        if (!write.IsSuccess)
        {
            controller.ApplyStatus = StateLayerApplyStatus.Failed;
            return new(applied.Key, StateLayerObservationKeyStatus.Failed, write.Message);
        }

        SetFence(controller);
        return new(applied.Key, StateLayerObservationKeyStatus.Reasserted);
    }

    private async Task<StateLayerActivationKeyResult> ApplyWriteAsync(
        Layer layer,
        ResolvedPresetWrite write,
        IReadOnlyList<MonitorSnapshot> snapshots,
        CancellationToken cancellationToken)
    {
        var key = write.Key;
        var desired = write.DesiredValue;
        var transition = (write.Assignment as ContinuousPresetAssignment)?.Transition ?? PresetTransition.Instant;
        var eligibility = Classify(write);
        StateLayerActivationKeyResult Result(StateLayerBaselineStatus baseline, object? baselineValue, StateLayerApplyStatus status, bool controlled, string message, long? fence = null)
            => new(key, desired, eligibility, baseline, baselineValue, status, controlled, message, fence);

        if (eligibility == StateLayerEligibility.ApplyOnce)
        {
            var once = await io.WriteAsync(key, desired, transition, WriteOrigin.Layer, null, cancellationToken).ConfigureAwait(false);
            return Result(StateLayerBaselineStatus.NotAttempted, null, once.IsSuccess ? StateLayerApplyStatus.Applied : StateLayerApplyStatus.Failed, false, once.Message);
        }

        if (eligibility != StateLayerEligibility.Eligible)
        {
            return Result(StateLayerBaselineStatus.NotAttempted, null, StateLayerApplyStatus.NotApplied, false, "setting is not held by a state layer");
        }

        Slot? slot;
        lock (sync)
        {
            slot = slots.GetValueOrDefault(key);
        }

        if (slot is null)
        {
            // A layer never writes a key whose value it could not put back.
            if (FindMonitor(snapshots, key) is not { } monitor)
            {
                return Result(StateLayerBaselineStatus.Unavailable, null, StateLayerApplyStatus.NotApplied, false, "display is not connected");
            }

            var read = await io.ReadAsync(key, monitor, cancellationToken).ConfigureAwait(false);
            if (!read.Result.IsSuccess || read.Value is null)
            {
                var status = read.Result.Status == MonitorOperationStatus.Unavailable ? StateLayerBaselineStatus.Unavailable : StateLayerBaselineStatus.Failed;
                return Result(status, null, StateLayerApplyStatus.NotApplied, false, read.Result.Message);
            }

            slot = new Slot(key, read.Value) { Fence = journal?.Last(key)?.Sequence };
            lock (sync)
            {
                slots.Add(key, slot);
            }
        }

        var claim = new Claim(layer, slot, desired, transition);
        Claim? previous;
        object? current;
        lock (sync)
        {
            previous = slot.Controller;
            // The value in place: the controlling layer's if it was written, the baseline if no
            // one else claims the key, otherwise unknown.
            current = previous is { ApplyStatus: StateLayerApplyStatus.Applied or StateLayerApplyStatus.Confirmed }
                ? previous.Desired
                : slot.Claims.Count == 0 ? slot.Baseline : null;
            slot.Claims.Add(claim);
            layer.Claims.Add(claim);
        }

        if (slot.Controller != claim)
        {
            return Result(StateLayerBaselineStatus.Captured, slot.Baseline, StateLayerApplyStatus.NotApplied, true, "held under a higher-priority layer");
        }

        if (current is not null && Equals(current, desired))
        {
            claim.ApplyStatus = StateLayerApplyStatus.Confirmed;
            return Result(StateLayerBaselineStatus.Captured, slot.Baseline, claim.ApplyStatus, true, "value already in place", SetFence(claim));
        }

        var written = await io.WriteAsync(key, desired, transition, WriteOrigin.Layer, null, cancellationToken).ConfigureAwait(false);
        if (!written.IsSuccess)
        {
            lock (sync)
            {
                DropClaim(claim, unwritten: false);
            }

            return Result(StateLayerBaselineStatus.Captured, slot.Baseline, StateLayerApplyStatus.Failed, false, written.Message);
        }

        claim.ApplyStatus = StateLayerApplyStatus.Applied;
        return Result(StateLayerBaselineStatus.Captured, slot.Baseline, claim.ApplyStatus, true, written.Message, SetFence(claim));
    }

    private async Task<StateLayerDeactivationResult> DeactivateCoreAsync(
        Guid layerId,
        IReadOnlyList<MonitorSnapshot>? snapshots,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Layer? layer;
            lock (sync)
            {
                layers.TryGetValue(layerId, out layer);
            }

            if (layer is null)
            {
                return new StateLayerDeactivationResult(null, null, []);
            }

            var results = new List<StateLayerRestoreKeyResult>();
            var pending = new List<WriteKey>();
            foreach (var claim in layer.Claims.ToArray())
            {
                // Checked between keys: keys already restored stay released, the rest stay held.
                cancellationToken.ThrowIfCancellationRequested();
                var result = await ReleaseAsync(claim, snapshots, cancellationToken).ConfigureAwait(false);
                results.Add(result);
                lock (sync)
                {
                    // Only a key going back to its baseline waits; one another layer holds is gone.
                    if (snapshots is not null
                        && (result.Status == StateLayerRestoreStatus.Failed || FindMonitor(snapshots, claim.Key) is null)
                        && claim.Slot.Claims.All(other => other == claim || other.Releasing))
                    {
                        claim.Releasing = true;
                        pending.Add(claim.Key);
                    }
                    else
                    {
                        DropClaim(claim, unwritten: false);
                    }

                    if (layer.Claims.Count == 0)
                    {
                        layers.Remove(layerId);
                    }
                }
            }

            return new StateLayerDeactivationResult(layerId, layer.PresetId, results, pending);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Writes what the key returns to once this claim ends: the next layer's value when this claim
    /// controls the key, else the baseline when no layer is left. A key someone else wrote after
    /// the layer, or one whose display is missing, is skipped.
    /// </summary>
    private async Task<StateLayerRestoreKeyResult> ReleaseAsync(
        Claim claim,
        IReadOnlyList<MonitorSnapshot>? snapshots,
        CancellationToken cancellationToken)
    {
        var key = claim.Key;
        var slot = claim.Slot;
        Claim? next;
        lock (sync)
        {
            if (!claim.Releasing && slot.Controller != claim)
            {
                return new(key, slot.Baseline, StateLayerRestoreStatus.Skipped, "controlled by another layer");
            }

            next = slot.Claims
                .Where(other => other != claim && !other.Releasing)
                .OrderByDescending(other => Rank(other.Layer))
                .FirstOrDefault();
        }

        if (next is not null && claim.Releasing)
        {
            // The layer above took the key over when it was claimed; nothing is left to restore.
            return new(key, slot.Baseline, StateLayerRestoreStatus.Skipped, "controlled by another layer");
        }

        if (IsOverridden(slot))
        {
            // The other writer's value stays; a layer below takes over without its value written.
            if (next is not null)
            {
                next.ApplyStatus = StateLayerApplyStatus.NotApplied;
            }

            return new(key, slot.Baseline, StateLayerRestoreStatus.Skipped, "changed by another writer since the layers wrote it");
        }

        if (next is null && snapshots is not null && FindMonitor(snapshots, key) is null)
        {
            return new(key, slot.Baseline, StateLayerRestoreStatus.Skipped, "display is not connected");
        }

        var value = next is null ? slot.Baseline : next.Desired;
        var written = await io.WriteAsync(key, value, claim.Transition, WriteOrigin.Layer, null, cancellationToken).ConfigureAwait(false);
        if (next is not null)
        {
            next.ApplyStatus = written.IsSuccess ? StateLayerApplyStatus.Applied : StateLayerApplyStatus.Failed;
            SetFence(next);
        }

        return new(key, value, written.IsSuccess ? StateLayerRestoreStatus.Restored : StateLayerRestoreStatus.Failed, written.Message);
    }

    /// <summary>Someone other than a layer wrote the key after the layers last wrote or read it.</summary>
    private bool IsOverridden(Slot slot)
        => journal?.Last(slot.Key) is { } last && last.Origin != WriteOrigin.Layer && last.Sequence > (slot.Fence ?? 0);

    /// <summary>Takes the journal's newest entry for the key as the layers' own.</summary>
    private long? SetFence(Claim claim) => claim.Fence = claim.Slot.Fence = journal?.Last(claim.Key)?.Sequence;

    /// <summary>
    /// Brightness, continuous VCP codes, saturation and HDR can be read back and restored, so a
    /// layer holds them. Input and power are written once; the rest is left to preset applies.
    /// </summary>
    private static StateLayerEligibility Classify(ResolvedPresetWrite write) => write.Assignment switch
    {
        LegacyVcpAssignment => StateLayerEligibility.LegacyVcp,
        VcpContinuousAssignment { Code: 0x10 } => StateLayerEligibility.VcpBrightnessAlias,
        _ => write.Key.Kind switch
        {
            SettingKind.Brightness or SettingKind.Vcp or SettingKind.Saturation or SettingKind.Hdr => StateLayerEligibility.Eligible,
            SettingKind.Input or SettingKind.Power => StateLayerEligibility.ApplyOnce,
            _ => StateLayerEligibility.NonLayerEligible,
        },
    };

    private static MonitorSnapshot? FindMonitor(IReadOnlyList<MonitorSnapshot> snapshots, WriteKey key)
        => snapshots.FirstOrDefault(monitor => string.Equals(monitor.Identity.StableId, key.DisplayId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The chill levels rank alike; otherwise the declared order ranks.</summary>
    private static (int Priority, long Activation) Rank(Layer layer)
        => (layer.Priority == StateLayerPriority.ChillSecondary ? (int)StateLayerPriority.ChillPrimary : (int)layer.Priority, layer.Activation);

    /// <summary>
    /// Removes a claim. When its value stays in place (unwritten), a claim that takes control from
    /// it is marked not applied. Call under the lock.
    /// </summary>
    private void DropClaim(Claim claim, bool unwritten)
    {
        var wasController = claim.Slot.Controller == claim;
        claim.Slot.Claims.Remove(claim);
        claim.Layer.Claims.Remove(claim);
        if (unwritten && wasController && claim.Slot.Controller is { } next)
        {
            next.ApplyStatus = StateLayerApplyStatus.NotApplied;
        }

        if (claim.Slot.Claims.Count == 0)
        {
            slots.Remove(claim.Key);
        }
    }

    private StateLayerSnapshot Snapshot(Layer layer)
        => new(layer.Id, layer.PresetId, layer.Claims.Select(claim => new StateLayerKeyState(
                claim.Key,
                claim.Slot.Baseline,
                claim.Desired,
                claim.Transition,
                claim.ApplyStatus,
                IsControlled: !claim.Releasing,
                IsEffective: claim.Slot.Controller == claim
                             && claim.ApplyStatus is StateLayerApplyStatus.Applied or StateLayerApplyStatus.Confirmed
                             && !IsOverridden(claim.Slot),
                claim.Fence)).ToArray(),
            layer.Priority,
            layer.Retention);

    private sealed class Layer(Guid id, Guid presetId, StateLayerPriority priority, StateLayerTopologyRetention retention, long activation)
    {
        public Guid Id { get; } = id;
        public Guid PresetId { get; } = presetId;
        public StateLayerPriority Priority { get; } = priority;
        public StateLayerTopologyRetention Retention { get; } = retention;
        public long Activation { get; } = activation;
        public List<Claim> Claims { get; } = [];
    }

    /// <summary>One layer's hold on one key. A releasing claim only waits to restore the baseline.</summary>
    private sealed class Claim(Layer layer, Slot slot, object? desired, PresetTransition transition)
    {
        public Layer Layer { get; } = layer;
        public Slot Slot { get; } = slot;
        public WriteKey Key => Slot.Key;
        public object? Desired { get; } = desired;
        public PresetTransition Transition { get; } = transition;
        public StateLayerApplyStatus ApplyStatus { get; set; } = StateLayerApplyStatus.NotApplied;
        public long? Fence { get; set; }
        public bool Releasing { get; set; }
    }

    /// <summary>A key's baseline and every claim on it.</summary>
    private sealed class Slot(WriteKey key, object? baseline)
    {
        public WriteKey Key { get; } = key;
        public object? Baseline { get; set; } = baseline;
        public long? Fence { get; set; }
        public List<Claim> Claims { get; } = [];

        public Claim? Controller => Claims
            .Where(claim => !claim.Releasing)
            .OrderByDescending(claim => Rank(claim.Layer))
            .FirstOrDefault();
    }
}
