/*
 * Returns true only for a living, controlled holder whose utility slot or any entry of slots
 * satisfies the isBeer predicate.
 */
namespace CaptainsHat;

internal static class CarriedProtection {
    internal static bool Applies<T>(System.Collections.Generic.IEnumerable<T>? slots, T? utilitySlot,
        bool alive, bool controlled, System.Predicate<T> isBeer) where T : class {
        return alive && controlled && (utilitySlot != null && isBeer(utilitySlot)
            || slots != null && System.Linq.Enumerable.Any(slots, isBeer.Invoke));
    }
}
