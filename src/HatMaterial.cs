/*
 * Names eight HatMaterial values, numbered 0 through 7 in declaration order.
 */
namespace CaptainsHat
{
    internal enum HatMaterial
    {
        Canvas = 0,
        Patch = 1,
        Thread = 2,
        Band = 3,
        Visor = 4,
        Gold = 5,
        Lining = 6,
        Sweatband = 7
    }
}
