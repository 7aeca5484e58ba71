/*
 * Every frame, rewrites the attached UILabel with the device orientation, the screen orientation
 * and the persisted autorotate lock flag.
 */
using UnityEngine;

[RequireComponent(typeof(UILabel))]
public class DeviceOrientationPrinter : MonoBehaviour
{
	void Update()
	{
		UILabel label = GetComponent<UILabel>();
		label.text = "device:\n" + Input.deviceOrientation.ToString() + "\nscreen:\n" + Screen.orientation + "\nlocked: " + AutorotateManager.persistentAutorotateIsLocked;
	}
}
