/*
 * Tests whether a scaled, rotated bounding box stays within a dome radius by checking its eight
 * corners, and binary-searches the largest scale that still fits.
 */
using UnityEngine;

namespace BiomeGenerator;

internal static class DomePlacementGeometry
{
    internal static bool Fits(Bounds bounds, Vector3 position, Quaternion rotation,
                              float scale, Vector3 center, float radius,
                              bool native = false)
    {
        if (radius <= 0 || scale <= 0) return false;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of corner pick the sign on x, y and z, so the eight values cover
            // every box corner.
            Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                (corner & 1) == 0 ? -1 : 1,
                (corner & 2) == 0 ? -1 : 1,
                (corner & 4) == 0 ? -1 : 1));
            Vector3 relative = position + rotation * (local * scale) - center;
            // Native placement measures only horizontal distance. Otherwise a corner below the
            // centre counts by its horizontal distance, and one above it by its full distance.
            relative.y = native ? 0 : Mathf.Max(0, relative.y);
            if (relative.sqrMagnitude > radius * radius) return false;
        }
        return true;
    }

    internal static float FittingScale(Bounds bounds, Vector3 position,
                                       Quaternion rotation, float preferred,
                                       float minimum, Vector3 center, float radius,
                                       bool native)
    {
        // The preferred scale is returned when it fits, and 0 when even the minimum does not.
        if (Fits(bounds, position, rotation, preferred, center, radius, native))
            return preferred;
        if (!Fits(bounds, position, rotation, minimum, center, radius, native))
            return 0f;
        float low = minimum, high = preferred;
        // Ten halvings narrow the gap to 1/1024 of the range, for example about 0.001 between 0.5
        // and 1.5. The fitting lower bound is returned.
        for (int i = 0; i < 10; i++)
        {
            float mid = (low + high) * 0.5f;
            if (Fits(bounds, position, rotation, mid, center, radius, native)) low = mid;
            else high = mid;
        }
        return low;
    }
}
