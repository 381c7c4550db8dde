/*
 * Pairs a rejected input code byte with a suggested name.
 */
namespace PrideRen.Core.Models;

public sealed record RejectedInputSuggestion(byte Code, string SuggestedName);
