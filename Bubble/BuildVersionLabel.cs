/*
 * In Awake, sets the attached UILabel to the default version info source's version string, when
 * both exist.
 */
using Garravel;
using UnityEngine;

[RequireComponent(typeof(UILabel))]
public class BuildVersionLabel : MonoBehaviour
{
	void Awake()
	{
		UILabel label = GetComponent<UILabel>();
		VersionInfoSource source = VersionInfo.GetDefaultVersionInfo();
		if ((label != null) && (source != null))
		{
			label.text = source.version;
		}
	}
}
