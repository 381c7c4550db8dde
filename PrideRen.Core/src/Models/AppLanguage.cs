/*
 * Interface language choices; System is the first member, so it is the default value.
 */
namespace PrideRen.Core.Models;

public enum AppLanguage
{
    System,
    French,
    English,
    German,
    Spanish,
    Italian,
    Chinese,
    Portuguese
}
