using UnityEngine;

namespace Garravel
{
  // Quadratic Bezier curve segment from Start to End,
  // with "controlPoint1" the single control point associated with both Start and End.
  [System.Serializable]
  public class BezierDataQuadratic
  {
    //===================================================================================
    public BezierDataQuadratic() {}

    //===================================================================================
    public Vector3 start;
    public Vector3 controlPoint1;
    public Vector3 end;
    /// <summary>
    /// Stored, not computed; it goes stale if the points change and nobody sets it again.
    /// </summary>
    public float length;
  }
}
