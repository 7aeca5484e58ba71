using UnityEngine;
using System.Collections.Generic;

namespace Garravel
{
  [System.Serializable]
  public class BezierSplineCubic
  {
    //===================================================================================
    public BezierSplineCubic() {}
    
    //===================================================================================
    public float length;
    /// <summary>
    /// Readonly fixes only the reference; segments can still be added and removed, and Start and
    /// End assume path order.
    /// </summary>
    public readonly List<BezierDataCubic> spline = new List<BezierDataCubic>();

    //===================================================================================
    public Vector3 Start
    {
      // An empty list yields Vector3.zero, which looks the same as a path starting at the origin.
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
