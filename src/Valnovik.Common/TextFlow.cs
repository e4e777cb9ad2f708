/*
 * Text direction: neutral, or explicitly left-to-right or right-to-left.
 */
namespace Valnovik.Common;

public enum TextFlow
{
    Neutral,
    LeftToRight,
    RightToLeft,
}
