using Garravel;
using UnityEngine;

/// <summary>
/// Fills a width-by-height grid of random prefabs spaced by step around the centre; each one
/// wobbles in a loop after a 3 s delay.
/// </summary>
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
			float d = (float)(i - width / 2) * (float)step;
			for (int j = 0; j < height; j++)
			{
				float d2 = (float)(j - height / 2) * (float)step;
				GameObject gameObject = Garravel.GameObjectExtensions.InstantiateWithParent(prefabs[Random.Range(0, prefabs.Length)], base.gameObject);
				gameObject.transform.localPosition = new Vector3(d, d2, 0f);
				float time = 3f;
				float time2 = 3f;
				Quaternion quaternion = Quaternion.Euler(0f, 0f, 10f);
				Quaternion quaternion2 = Quaternion.Euler(0f, 0f, -10f);
				Quaternion quaternion3 = Quaternion.Euler(0f, 0f, 0f);
				// The moves add up to zero and the last rotation returns to 0, so each loop ends
				// where it began.
				RepeatForever.Give(Sequence.Give(DelayTime.Give(time), MoveLocalBy.Give(Vector3.right * 5f, time2 * 0.3f), MoveLocalBy.Give(Vector3.up * 5f, time2 * 0.3f), MoveLocalBy.Give((Vector3.down + Vector3.left) * 5f, time2 * 0.3f))).Start(gameObject);
				RepeatForever.Give(Sequence.Give(DelayTime.Give(time), RotateQuaternionSpherically.Give(quaternion, time2 * 0.3f), RotateQuaternionSpherically.Give(quaternion2, time2 * 0.3f), RotateQuaternionSpherically.Give(quaternion3, time2 * 0.3f))).Start(gameObject);
			}
		}
	}
}
