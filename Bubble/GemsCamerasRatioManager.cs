/*
 * Sets the orthographic size of every listed camera from the screen's width-to-height ratio. The
 * ratio is checked each frame and on NGUI resize events, but the size is only set when the pixel
 * size changes.
 */
using UnityEngine;

public class GemsCamerasRatioManager : MonoBehaviour
{
	public Camera[] cameras;

	private int prevWidth;

	private int prevHeight;

	public float preferredSize = 0.9f;

	public float safeSize = 1f;

	public float minimumSafeRatio = 1.449f;

	public float minimumUsedRatio = 1.333f;

	private void Awake()
	{
		UICamera.onScreenResize += OnScreenResize;
		UpdateRatio();
	}

	private void Start()
	{
		UpdateRatio();
	}

	private void Update()
	{
		UpdateRatio();
	}

	private void OnDestroy()
	{
		UICamera.onScreenResize -= OnScreenResize;
	}

	private void OnScreenResize()
	{
		UpdateRatio();
	}

	private void UpdateRatio()
	{
		int width = Screen.width;
		int height = Screen.height;
		if (width != prevWidth || height != prevHeight)
		{
			prevWidth = width;
			prevHeight = height;
			float aspectRatio = (float)width / (float)height;
			if (aspectRatio < 1f)
			{
				SetSize(preferredSize);
			}
			else if (aspectRatio <= minimumUsedRatio)
			{
				SetSize(safeSize);
			}
			else if (aspectRatio <= minimumSafeRatio)
			{
				// Between the two ratios, the size blends from safeSize to preferredSize. With the
				// defaults, a ratio of 1.391 gives t 0.5 and size 0.95.
				float t = 1f - (aspectRatio - minimumUsedRatio) / (minimumSafeRatio - minimumUsedRatio);
				SetSize(Mathf.Lerp(preferredSize, safeSize, t));
			}
			else
			{
				SetSize(preferredSize);
			}
		}
	}

	private void SetSize(float newSize)
	{
		foreach (Camera camera in cameras)
		{
			camera.orthographicSize = newSize;
		}
	}
}
