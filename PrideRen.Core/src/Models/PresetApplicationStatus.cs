/*
 * Summarises a preset application as success, partial success, or failure overall.
 */
namespace PrideRen.Core.Models;

public enum PresetApplicationStatus
{
    Success,
    PartialSuccess,
    Failed,
}
