/*
 * Applies the settings' startup preset through a caller callback, sending a clone without gamma
 * assignments and passing any failure to an optional handler; IsSoleEnabled is true only when
 * enabled and no error flag is set.
 */
using PrideRen.Core.Models;

namespace App.Settings;

internal static class StartupPresetApplier
{
	public static bool IsSoleEnabled(bool enabled, bool ddcApplyFailed, bool runtimeError, bool hardwareVerificationError)
	{
		if (enabled && !ddcApplyFailed && !runtimeError)
		{
			return !hardwareVerificationError;
		}
		return false;
	}

	public static async Task ApplyStartupPreset(AppSettings settings, Func<Preset, Task> applyAsync, Action<Exception>? onFailure = null)
	{
		if (settings.StartupPresetId is not Guid presetId)
		{
			return;
		}
		// A missing id, a null preset list or no matching preset all return without calling
		// applyAsync.
		Preset? preset = settings.Presets?.FirstOrDefault((Preset candidate) => candidate.Id == presetId);
		if (preset is null)
		{
			return;
		}
		try
		{
			Preset startupPreset = preset.Clone(null);
			startupPreset.Assignments = (from assignment in preset.Assignments ?? new List<PresetAssignment>()
										 where assignment is not GammaAssignment
										 select assignment.DeepClone()).ToList();
			await applyAsync(startupPreset);
		}
		catch (Exception exception)
		{
			onFailure?.Invoke(exception);
		}
	}
}
