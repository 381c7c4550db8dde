/*
 * Lists the application themes: follow the system, light or dark.
 */
namespace PrideRen.Core.Models;

public enum AppTheme
{
    System,
    Light,
    Dark,
}
