/*
 * Extension that calls Cleanup on an ICleanable only when the reference is non-null.
 */
using UnityEngine;

namespace Garravel
{
    public static class CleanableObjectUtils {
        public static void SafeCleanup(this ICleanable target) {
            if (target != null) {
                target.Cleanup();
            }
        }
    }
}
