using UnityEngine;
using System.Collections.Generic;

namespace Garravel
{
  // List of connected BezierDataQuadratic curves:
  // start-controlPoint[0]-end,
  //       end-controlPoint[1]-end2,
  //       end2-controlPoint[2]-end3, etc.
  [System.Serializable]
  public class BezierSplineQuadratic
  {
    //===================================================================================
    public BezierSplineQuadratic() {}
    
    //===================================================================================
    public float length;
    /// <summary>
    /// Only the first and last entries feed the end properties; nothing checks that each segment
    /// starts where the previous one ends.
    /// </summary>
    public readonly List<BezierDataQuadratic> spline = new List<BezierDataQuadratic>();

    //===================================================================================
    public Vector3 Start
    {
      // An empty list gives Vector3.zero, the same as a real point at the origin.
      get { return spline.Count <= 0 ? Vector3.zero : spline[0].start; }
    }

    public Vector3 End
    {
      get { return spline.Count <= 0 ? Vector3.zero : spline[spline.Count - 1].end; }
    }
    
    public Vector3 StartDerivative1
    {
      get { return spline.Count <= 0 ? Vector3.zero : MathUtils.BezierDerivative1(spline[0], 0f); }
    }

    public Vector3 EndDerivative1
    {
      get { return spline.Count <= 0 ? Vector3.zero : MathUtils.BezierDerivative1(spline[spline.Count - 1], 1f); }
    }
  }
}
