using System;

/// <summary>
/// Four ints; the board keeps a rectangle in it as x, y (origin) and z, w (width, height).
/// </summary>
[Serializable]
public struct Vector4i
{
	public int x;
	public int y;
	public int z;
	public int w;

	public Vector4i(int x, int y, int z, int w)
	{
		this.x = x;
		this.y = y;
		this.z = z;
		this.w = w;
	}

	public override string ToString()
	{
		return "(" + x + ", " + y + ", " + z + ", " + w + ")";
	}
}
