/*
 * Fills a width-by-height grid with randomly chosen prefabs spaced step apart, and sets each one
 * looping through a small move and tilt.
 */
using Garravel;
using UnityEngine;

public class NGUITest : MonoBehaviour
{
	public int width;

	public int height;

	public int step;

	public GameObject[] prefabs;

	private void Start()
	{
		for (int i = 0; i < width; i++)
		{
			// Integer division centers odd counts only. Width 4 with step 10 gives x of -20, -10,
			// 0 and 10.
			float x = (float)(i - width / 2) * (float)step;
			for (int j = 0; j < height; j++)
			{
				float y = (float)(j - height / 2) * (float)step;
				GameObject instance = Garravel.GameObjectExtensions.InstantiateWithParent(prefabs[Random.Range(0, prefabs.Length)], base.gameObject);
				instance.transform.localPosition = new Vector3(x, y, 0f);
				float delay = 3f;
				float duration = 3f;
				Quaternion tiltLeft = Quaternion.Euler(0f, 0f, 10f);
				Quaternion tiltRight = Quaternion.Euler(0f, 0f, -10f);
				Quaternion upright = Quaternion.Euler(0f, 0f, 0f);
				// Both loops last 3 + 3 × 0.9 = 5.7 s, so the move and the tilt stay in step. The
				// three moves end back at the start.
				RepeatForever.Give(Sequence.Give(DelayTime.Give(delay), MoveLocalBy.Give(Vector3.right * 5f, duration * 0.3f), MoveLocalBy.Give(Vector3.up * 5f, duration * 0.3f), MoveLocalBy.Give((Vector3.down + Vector3.left) * 5f, duration * 0.3f))).Start(instance);
				RepeatForever.Give(Sequence.Give(DelayTime.Give(delay), RotateQuaternionSpherically.Give(tiltLeft, duration * 0.3f), RotateQuaternionSpherically.Give(tiltRight, duration * 0.3f), RotateQuaternionSpherically.Give(upright, duration * 0.3f))).Start(instance);
			}
		}
	}
}
