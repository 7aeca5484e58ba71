using UnityEngine;

namespace Garravel
{
  // Cubic Bezier curve segment from Start to End,
  // with C1 the control point associated with Start,
  // C2 the control point associated with End.
  [System.Serializable]
  public class BezierDataCubic
  {
    //===================================================================================
    public BezierDataCubic() {}
    
    //===================================================================================
    public Vector3 start;
    public Vector3 controlPoint1;
    public Vector3 controlPoint2;
    public Vector3 end;
    /// <summary>
    /// Stored, not computed: nothing here updates it when the points move, so whoever changes the
    /// points must set it again.
    /// </summary>
    public float length;

    //===================================================================================
    public override string ToString() { return "{" + start + "->" + end + "}, c1=" + controlPoint1 + ", c2=" + controlPoint2; }
  }
}
