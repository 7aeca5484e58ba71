/*
 * Builds cubic Bézier paths from a start point to an end point, with or without loops ("barrels")
 * along the way, by refilling a BezierSplineCubic's segment list. The preset methods fix the
 * offset tables and forward to PrepareSplineForBarrel. That method derives every control point
 * from the start-to-end chord and the side vector n, rebuilds the segments and then updates the
 * spline's length data. Each offset pair mixes a part scaled by the chord with an absolute part in
 * world units.
 */
using Garravel;

using UnityEngine;

namespace Bubble {
    public static class FishPaths {

		/// <summary>
		/// With the default of 0 barrels this gives one arc. Its control points sit a full chord
		/// length out along n, and are pushed 60 units plus a fifth of the chord back behind the
		/// start and past the end.
		/// </summary>
		public static void PrepareSplineForBarrel0(BezierSplineCubic spline, Vector3 startPoint, Vector3 endPoint, Vector3 n, int barrels = 0) {
			PrepareSplineForBarrel(spline, startPoint, endPoint, n, 1.0f, 0.0f, 0.0f, 0.0f, 0.2f, 0.0f, 30.0f, 60.0f, 60.0f, 60.0f, barrels, 0.0f, 160.0f);
		}
		
		public static void PrepareSplineForBarrel1(BezierSplineCubic spline, Vector3 startPoint, Vector3 endPoint, Vector3 n, int barrels = 1) {
			PrepareSplineForBarrel(spline, startPoint, endPoint, n, 0.2f, 0.0f, 0.0f, 0.05f, 0.0f, 70.0f, 40.0f, 40.0f, 40.0f, 0.0f, barrels, 0.0f, 160.0f);
		}
		
		public static void PrepareSplineForFlatBarrel(BezierSplineCubic spline, Vector3 startPoint, Vector3 endPoint, Vector3 n, int barrels = 1) {
			PrepareSplineForBarrel(spline, startPoint, endPoint, n, 0.0f, 0.0f, 0.25f, 0.25f, 0.0f, 0.0f, 0.0f, 10.0f, 10.0f, 0.0f, barrels, 0.0f, 160.0f);
		}
		
		/// <summary>
		/// Start and end coincide, so distance and direction are zero. Every term scaled by them
		/// vanishes and only the absolute offsets shape the loop. n is a random value from
		/// MathUtils.RandomNormal2, cast to Vector3.
		/// </summary>
		public static void PrepareSplineForInPlaceBarrel(BezierSplineCubic spline, Vector3 startPoint) {
			var n = (Vector3) MathUtils.RandomNormal2();
			PrepareSplineForBarrel(spline, startPoint, startPoint, n, 10.0f, 0.0f, 0.0f, 0.0f, 0.0f, 50.0f, 10.0f, 30.0f, 40.0f, 50.0f, 1, 0.0f, 160.0f);
		}

		/// <summary>
		/// Uses the same absolute offsets as the in-place preset, with no relative offsets and a
		/// caller-chosen barrel count.
		/// </summary>
		public static void PrepareSplieneForSmallBarrel(BezierSplineCubic spline, Vector3 startPoint, Vector3 endPoint, Vector3 n, int barrels = 1) {
			PrepareSplineForBarrel(spline, startPoint, endPoint, n, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 50.0f, 10.0f, 30.0f, 40.0f, 50.0f, barrels, 0.0f, 160.0f);
		}

		/// <summary>
		/// Index 1 lifts the outer control points along n. Index 2 shifts the loop centre along n.
		/// Index 3 sets each loop's half-width along the chord. Index 4 sets how far a loop's inner
		/// control points bulge along n. Index 5 pushes the outer control points along the chord,
		/// but only the zero- and one-barrel shapes use it. The last two values space the loop
		/// centres when there are two or more barrels.
		/// </summary>
		public static void PrepareSplineForBarrel(BezierSplineCubic spline, Vector3 startPoint, Vector3 endPoint, Vector3 n, 
				float offset1, float offset2, float offset3, float offset4, float offset5, 
				float absoluteOffset1, float absoluteOffset2, float absoluteOffset3, float absoluteOffset4, float absoluteOffset5, 
				int barrels, float barrelsDistance, float absoluteBarrelsDistance) {
			var middlePoint = (startPoint + endPoint) * 0.5f;
			var direction = endPoint - startPoint;
			var distance = direction.magnitude;
			var normalizedDirection = MathUtils.AccurateNormalized(direction);
			// aux makes the relative offsets scale with chord length. For example, distance 10,
			// offset1 0.2 and absoluteOffset1 70 give cpOffset1 = 72 times n.
			var aux = n * distance;
			var cpOffset1 = aux * offset1 + n * absoluteOffset1;
			var cpOffset2 = aux * offset2 + n * absoluteOffset2;
			var innerOffset1 = direction * offset3 + normalizedDirection * absoluteOffset3;
			var innerOffset2 = aux * offset4 + n * absoluteOffset4;
			var directionOffset = direction * offset5 + normalizedDirection * absoluteOffset5;
			// This runs after the offsets above are computed, so only the multi-barrel spacing
			// sees the lengthened vector. A chord of length 10 becomes 11.
			direction += normalizedDirection;

			var centerLine = middlePoint + cpOffset2;

			// segments is the same list as spline.spline. It is cleared so every call rebuilds the
			// path from scratch.
			var segments = spline.spline;
			segments.Clear();

			BezierDataCubic bdc;

			if (barrels < 1) {
					bdc = new BezierDataCubic();
					bdc.start = startPoint;
					bdc.controlPoint1 = startPoint + cpOffset1 - directionOffset;
					bdc.controlPoint2 = endPoint + cpOffset1 + directionOffset;
					bdc.end = endPoint;
					spline.spline.Add(bdc);
			} else if (barrels == 1) {
					bdc = new BezierDataCubic();
					bdc.start = startPoint;
					bdc.controlPoint1 = startPoint + cpOffset1 - directionOffset;
					bdc.controlPoint2 = centerLine + innerOffset1 + innerOffset2;
					bdc.end = centerLine + innerOffset1;
					segments.Add(bdc);
					bdc = new BezierDataCubic();
					bdc.start = centerLine + innerOffset1;
					bdc.controlPoint1 = centerLine + innerOffset1 - innerOffset2;
					bdc.controlPoint2 = centerLine - innerOffset1 - innerOffset2;
					bdc.end = centerLine - innerOffset1;
					segments.Add(bdc);
					bdc = new BezierDataCubic();
					bdc.start = centerLine - innerOffset1;
					bdc.controlPoint1 = centerLine - innerOffset1 + innerOffset2;
					bdc.controlPoint2 = endPoint + cpOffset1 + directionOffset;
					bdc.end = endPoint;
					segments.Add(bdc);
			} else {
				// Example: 3 barrels with barrelsDistance 0 and absoluteBarrelsDistance 160, as in
				// the presets. The spans are 0 and 320, the first centre moves 160 back along the
				// chord and the step is 160. The centres land at -160, 0 and +160 from centerLine.
				var barrelsSpan = barrelsDistance * (barrels - 1);
				var firstBarrelCenter = centerLine - direction * (barrelsSpan * 0.5f);
				var barrelStep = direction * barrelsDistance;
				var absoluteBarrelsSpan = absoluteBarrelsDistance * (barrels - 1);
				firstBarrelCenter -= normalizedDirection * (absoluteBarrelsSpan * 0.5f);
				barrelStep += normalizedDirection * absoluteBarrelsDistance;

				var barrelCenter = firstBarrelCenter;
				bdc = new BezierDataCubic();
				bdc.start = startPoint;
				bdc.controlPoint1 = startPoint + cpOffset1;
				bdc.controlPoint2 = barrelCenter + innerOffset1 + innerOffset2;
				bdc.end = barrelCenter + innerOffset1;
				segments.Add(bdc);
				// Each barrel gets a loop segment, and a connector is added only between barrels.
				// N barrels therefore yield 2N+1 segments with entry and exit.
				for (var i = 0; i < barrels; i++) {
					bdc = new BezierDataCubic();
					bdc.start = barrelCenter + innerOffset1;
					bdc.controlPoint1 = barrelCenter + innerOffset1 - innerOffset2;
					bdc.controlPoint2 = barrelCenter - innerOffset1 - innerOffset2;
					bdc.end = barrelCenter - innerOffset1;
					segments.Add(bdc);
					if (i + 1 < barrels) {
						var nextBarrelCenter = firstBarrelCenter + barrelStep * (i + 1);
						bdc = new BezierDataCubic();
						bdc.start = barrelCenter - innerOffset1;
						bdc.controlPoint1 = barrelCenter - innerOffset1 + innerOffset2;
						bdc.controlPoint2 = nextBarrelCenter + innerOffset1 + innerOffset2;
						bdc.end = nextBarrelCenter + innerOffset1;
						segments.Add(bdc);
						barrelCenter = nextBarrelCenter;
					}
				}
				// The exit control point here uses cpOffset1 only, without directionOffset.
				bdc = new BezierDataCubic();
				bdc.start = barrelCenter - innerOffset1;
				bdc.controlPoint1 = barrelCenter - innerOffset1 + innerOffset2;
				bdc.controlPoint2 = endPoint + cpOffset1;
				bdc.end = endPoint;
				segments.Add(bdc);
			}
			// Runs only after all segments are in place, so it works on the finished path.
			MathUtils.FastUpdateBezierSplineLength(spline, 10);
		}
    }
}
