/*
 * Theme choices; System is the first member, so it is the default value.
 */
namespace PrideRen.Core.Models;

public enum AppTheme
{
    System,
    Light,
    Dark
}
