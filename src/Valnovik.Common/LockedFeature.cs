/*
 * Holds four strings as an immutable record; Group defaults to empty.
 */
namespace Valnovik.Common;

public sealed record LockedFeature(string Id, string Title, string Detail, string Group = "");
