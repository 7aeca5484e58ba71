using System;
using System.Collections.Generic;
using Garravel;
using UnityEngine;

/// <summary>
/// Plays the sound effects set in the inspector, by SoundType, on its AudioSource. Muting is kept
/// in PlayerPrefs.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class SoundManager : MonoSingleton<SoundManager>
{
	[Serializable]
	public class Sound
	{
		public SoundType type;
		public AudioClip clip;
	}

	private const string SOUND_MUTE_KEY = "SoundMute";

	public List<Sound> sounds = new List<Sound>();

	private AudioSource audioSource;

	public override void Init()
	{
		audioSource = GetComponent<AudioSource>();
	}

	public bool SoundMute
	{
		get { return PlayerPrefs.GetInt(SOUND_MUTE_KEY, 0) != 0; }
		set { PlayerPrefs.SetInt(SOUND_MUTE_KEY, value ? 1 : 0); }
	}

	/// <summary>
	/// The clip set for type, or null.
	/// </summary>
	public AudioClip GetSound(SoundType type)
	{
		var sound = sounds.Find(s => s.type == type);
		return sound != null ? sound.clip : null;
	}

	public void PlaySound(SoundType type, float volume = 1.0f, float pitch = 1.0f)
	{
		var clip = GetSound(type);
		if (clip == null || SoundMute)
			return;

		audioSource.pitch = pitch;
		audioSource.PlayOneShot(clip, volume);
	}

	public void PlaySoundAfterDelay(float delay, SoundType type, float volume = 1.0f, float pitch = 1.0f)
	{
		Scheduler.Instance.Schedule(() =>
		{
			if (this)
				PlaySound(type, volume, pitch);
		}, delay);
	}
}
