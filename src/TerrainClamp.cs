/*
 * Clamps terrain delta and height values. It swaps in the wider low/high limits only when wide is
 * set and the passed bounds match vanilla within Epsilon; otherwise it keeps the given bounds.
 */
using UnityEngine;

namespace TerraHoe {
    internal static class TerrainClamp {
        internal static bool IsVanillaDeltaBounds(float min, float max) {
            return Mathf.Abs(min + TerraHoePlugin.VanillaDeltaLimit) <= TerraHoePlugin.Epsilon
                && Mathf.Abs(max - TerraHoePlugin.VanillaDeltaLimit) <= TerraHoePlugin.Epsilon;
        }

        internal static bool IsVanillaHeightBounds(float min, float max) {
            // Only the width is checked, so vanilla-sized bounds at any base height qualify.
            return Mathf.Abs((max - min) - TerraHoePlugin.VanillaHeightRange) <= TerraHoePlugin.Epsilon;
        }

        internal static float Delta(float value, float min, float max, bool wide, float low, float high) {
            if (!wide || !IsVanillaDeltaBounds(min, max)) return Mathf.Clamp(value, min, max);
            return Mathf.Clamp(value, low, high);
        }

        internal static float Height(float value, float min, float max, bool wide, float low, float high) {
            if (!wide || !IsVanillaHeightBounds(min, max)) return Mathf.Clamp(value, min, max);
            // The low/high offsets apply around the bounds' midpoint, keeping the widened window
            // centred where the original was.
            float midpoint = (min + max) * 0.5f;
            return Mathf.Clamp(value, midpoint + low, midpoint + high);
        }
    }
}
