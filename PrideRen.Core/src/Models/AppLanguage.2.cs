/*
 * Lists the interface languages, with System as the first member.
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
}
