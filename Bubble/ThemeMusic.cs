using Garravel;
using UnityEngine;

/// <summary>
/// Plays the looping music of the map or of a world theme's levels on its AudioSource, and fades
/// its volume. Muting is kept in PlayerPrefs.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class ThemeMusic : MonoSingleton<ThemeMusic>
{
	private const string MUSIC_MUTE_KEY = "MusicMute";

	/// <summary>
	/// The music of each world theme, by theme index.
	/// </summary>
	public AudioClip[] mapMusic = new AudioClip[0];
	public AudioClip[] gameMusic = new AudioClip[0];

	private AudioSource audioSource;
	private float targetVolume = 1.0f;
	private float fadeSpeed;

	public override void Init()
	{
		audioSource = GetComponent<AudioSource>();
		audioSource.loop = true;
		audioSource.mute = Mute;
	}

	public bool Mute
	{
		get { return PlayerPrefs.GetInt(MUSIC_MUTE_KEY, 0) != 0; }
		set
		{
			PlayerPrefs.SetInt(MUSIC_MUTE_KEY, value ? 1 : 0);
			audioSource.mute = value;
		}
	}

	/// <summary>
	/// Starts the music of type for the theme, fading in unless fadeIn is false. Music already
	/// playing goes on.
	/// </summary>
	public void PlayMusic(MusicType type, int themeIndex = 0, bool fadeIn = true)
	{
		var clips = type == MusicType.MAP_MUSIC ? mapMusic : gameMusic;
		var clip = clips.Length > 0 ? clips[Mathf.Clamp(themeIndex, 0, clips.Length - 1)] : null;
		if (clip == audioSource.clip && audioSource.isPlaying)
			return;

		audioSource.clip = clip;
		audioSource.Play();
		audioSource.volume = fadeIn ? 0.0f : 1.0f;
		FadeMusic(1.0f, fadeIn ? 1.0f : 0.0f);
	}

	/// <summary>
	/// Takes the volume to volume over duration seconds.
	/// </summary>
	public void FadeMusic(float volume, float duration)
	{
		targetVolume = volume;
		if (duration > 0.0f)
			fadeSpeed = Mathf.Abs(volume - audioSource.volume) / duration;
		else
			audioSource.volume = volume;
	}

	void Update()
	{
		audioSource.volume = Mathf.MoveTowards(audioSource.volume, targetVolume, fadeSpeed * Time.deltaTime);
	}
}
