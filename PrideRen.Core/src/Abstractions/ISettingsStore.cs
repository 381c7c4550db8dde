/*
 * Loads, saves and clears AppSettings at a storage location exposed as SettingsPath; every
 * operation is asynchronous and cancellable.
 */
using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

public interface ISettingsStore
{
    string SettingsPath { get; }

    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
