/*
 * The four page corners, top pair first, left before right.
 */
namespace PrivoRio
{
    public enum SIG_LOCATION
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
