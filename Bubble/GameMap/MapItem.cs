/*
 * Drives one level node on the game map: it picks the objective icon and spot sprite from a sprite
 * dictionary by material suffix, shows the level number and displays earned stars. ShowStars
 * records the previous and new star counts and, when animated, arms Update, which waits some
 * frames and then runs AnimateStars once. AnimateStars starts a staggered pop tween on each newly
 * earned star, playing particles and a sound for it, and appends the onAnimationCompleted call to
 * the last started sequence, or raises it at once when no star is new. The fourth star plays a
 * different sound and can hand a clone of itself to onStartHCAnimation listeners.
 */
using System;
using UnityEngine;
using Garravel;
using JsonFx.Json;

namespace GameMap
{
    public class MapItem : MonoBehaviour
    {
        /// <summary>
        /// Index of the fourth star; the star at this index gets its own sound in AnimateStars and
        /// triggers onStartHCAnimation.
        /// </summary>
        private const int LAST_STAR_INDEX = 3;
        /// <summary>
        /// Starting value of framesToSkip; see Update for how many frames this actually waits.
        /// </summary>
        private const int FRAMES_TO_SKIP_BEFORE_STARS_ANIMATION_BEGIN = 10;
        private const float FIRST_TWEEN_DELAY = 0.5f;
        private const float NEXT_TWEEN_DELAY = 0.3f;
        private const float SCALE_UP_DURATION = 0.2f;
        private const float SCALE_DOWN_DURATION = 0.3f;

        private static readonly Vector3 SCALE_NORMAL = Vector3.one;
        /// <summary>
        /// Stars pop to twice their normal size before settling back to SCALE_NORMAL.
        /// </summary>
        private static readonly Vector3 SCALE_UP = SCALE_NORMAL * 2;

        [Serializable]
        public class StarInfo
        {
            public GameObject starOn;
            public GameObject starOff;
            public ParticleSystem[] particles;
        }

        public enum MaterialType
        {
            Normal,
            Gold,
            Crystal
        };

        /// <summary>
        /// Raised once per AnimateStars run and cleared in OnDestroy.
        /// </summary>
        public event Action onAnimationCompleted;

        /// <summary>
        /// Receives a clone of the fourth star's starOn object when that star's animation begins;
        /// the clone is only made when there is a subscriber.
        /// </summary>
        public event Action<GameObject> onStartHCAnimation;  

        [OptionalReference]
        public GameObject dsAnimationStartPoint;

        [NotEmptyReference]
        public UILabel levelNumberLabel;

        [OptionalReference]
        public UISprite levelIcon;

        [NotEmptyReference]
        public UISprite spotIcon;

        [OptionalReference]
        public GameObject goldenDecorations;

        [OptionalReference]
        public GameObject crystalDecorations;

        [NotEmptyReference]
        public UISpriteDictionarySerializableObject levelIconsDictionary;

        public GameObject container;

        /// <summary>
        /// Slots in display order; slot i is lit when i is below the star count passed to
        /// ShowStars.
        /// </summary>
        public StarInfo[] stars;

        public int levelNumber { get; private set; }

        [NonSerialized]
        [HideInInspector]
        public string levelName;
        /// <summary>
        /// holder for pile of faces
        /// </summary>
        public Transform facePileContainer;


        /// <summary>
        /// Counts down only while animateStars is set and is never reset, so only the first
        /// animated ShowStars on this item waits; later ones start on the next Update.
        /// </summary>
        private int framesToSkip = FRAMES_TO_SKIP_BEFORE_STARS_ANIMATION_BEGIN;
        private int prevStars;
        private int newStars;
        private bool animateStars;

        /// <summary>
        /// True from an animated ShowStars until Update starts AnimateStars, which clears the flag.
        /// </summary>
        public bool willBeAnimated { get { return animateStars; } }

        /// <summary>
        /// Looks up value plus the material suffix, so "moves" with Gold asks for "moves_g"; if
        /// value is empty or the lookup yields no atlas or sprite name, the "default" entry is used
        /// instead. Does nothing when the dictionary or levelIcon is missing.
        /// </summary>
        public void SetObjectiveType(string value, MaterialType material)
        {
            if (levelIconsDictionary == null || levelIcon == null)
            {
                return;
            }

            UIAtlas atlas = null;
            string spriteName = null;
            if (!string.IsNullOrEmpty(value))
            {
                levelIconsDictionary.dictionary.GetAtlasAndSpriteName(value + PrefixForMaterialType(material), out atlas,
                    out spriteName);
            }
            if (atlas == null || string.IsNullOrEmpty(spriteName))
            {
                levelIconsDictionary.dictionary.GetAtlasAndSpriteName("default", out atlas, out spriteName);
            }
            levelIcon.atlas = atlas;
            levelIcon.spriteName = spriteName;
            levelIcon.MakePixelPerfect();
        }

        public void SetLevelNumber(int value)
        {
            levelNumber = value;

            if (levelNumberLabel)
            {
                levelNumberLabel.text = value.ToString();
            }
        }

        /// <summary>
        /// Uses the "spot" entry with the material suffix, such as "spot_c" for Crystal, with no
        /// fallback, then shows only the decoration matching the material; Normal hides both.
        /// </summary>
        public void SetSpot(MaterialType material)
        {
            if (spotIcon == null || levelIconsDictionary == null)
            {
                return;
            }

            UIAtlas atlas;
            string spriteName;
            levelIconsDictionary.dictionary.GetAtlasAndSpriteName("spot" + PrefixForMaterialType(material), out atlas,
                out spriteName);
            spotIcon.atlas = atlas;
            spotIcon.spriteName = spriteName;
            spotIcon.MakePixelPerfect();

            if (goldenDecorations)
            {
                goldenDecorations.SetActive(material == MaterialType.Gold);
            }

            if (crystalDecorations)
            {
                crystalDecorations.SetActive(material == MaterialType.Crystal);
            }
        }

        /// <summary>
        /// Sets the lit state immediately from the new count, so newly earned stars are already on
        /// before any animation; prevStars only matters later in AnimateStars. For example,
        /// prevStars 1 and stars 3 on four slots lights slots 0 to 2 at once and later animates
        /// slots 1 and 2.
        /// </summary>
        public void ShowStars(int prevStars, int stars, bool animated)
        {
            this.prevStars = prevStars;
            this.newStars = stars;

            this.animateStars = animated;

            if (this.stars != null)
            {
                for (int i = 0; i < this.stars.Length; i++)
                {
                    var star = this.stars[i];
                    bool on = i < stars;
                    star.starOn.SetActive(on);
                    star.starOff.SetActive(!on);
                }
            }
        }

        private void Awake()
        {
            // The start point stays hidden; GetDiamodStarGameObject hands out clones of it.
            if (dsAnimationStartPoint)
                dsAnimationStartPoint.SetActive(false);
        }

        private void OnDestroy()
        {
            onAnimationCompleted = null;
        }

        private void Update()
        {
            if (this.animateStars)
            {
                // Post-decrement: starting from 10, the check first passes when framesToSkip reads
                // 0, which is the eleventh Update after arming; the counter then stays negative,
                // so later runs pass at once.
                if (framesToSkip-- <= 0)
                {
                    AnimateStars();
                }
            }
        }

        private void AnimateStars()
        {
            // Cleared first so Update runs this only once per animated ShowStars call.
            animateStars = false;
            Sequence animationSequence = null;
            // Each animated star starts 0.3 after the previous one, giving 0.5, 0.8, 1.1 and so
            // on, counting only stars that actually animate.
            var delay = FIRST_TWEEN_DELAY;
            if (this.stars != null)
            {
                for (int i = 0; i < this.stars.Length; i++)
                {
                    var info = this.stars[i];
                    bool on = i < newStars;
                    // Only stars earned in this update animate: lit now, and at or above the
                    // previous count.
                    bool willBeAnimated = on && !(i < prevStars);
                    if (willBeAnimated)
                    {
                        bool isCrystal = i == LAST_STAR_INDEX;
                        DelayTime delayAction = DelayTime.Give(delay);

                        EaseSinOut scaleUp =
                            EaseSinOut.Give(ScaleTo.Give(SCALE_UP, SCALE_UP_DURATION, false, true, true, true));

                        // info is declared inside the loop body, so each closure keeps its own
                        // star.
                        Call showFX = Call.Give(() =>
                        {
                            if (info == null)
                            {
                                return;
                            }
                            for (int k = 0; k < info.particles.Length; ++k)
                            {
                                ParticleSystem particle = info.particles[k];
                                if(particle)
                                {
                                    particle.gameObject.SetActive(true);
                                    particle.Play();
                                    // The particle object is switched off again later; the check
                                    // covers it being destroyed in the meantime, since Unity
                                    // objects compare false once destroyed.
                                    Delayed.Call(10, () =>
                                    {
                                        if (particle && particle.gameObject)
                                            particle.gameObject.SetActive(false);
                                    });
                                }
                            }

                            if (isCrystal)
                            {
                                MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_booster_counter_up, volume: 1f,
                                    pitch: 1f);
                            }
                            else
                            {
                                MonoSingleton<SoundManager>.instance.PlaySound(SoundType.ui_gameplay_star, volume: 1f,
                                    pitch: 1f);
                            }
                        });
                        EaseSineInOut scaleDown = EaseSineInOut.Give(ScaleTo.Give(SCALE_NORMAL, SCALE_DOWN_DURATION, false, true, true, true));

                        // The fourth star's sequence fires OnLastCrystalAnimationBegin right after
                        // its delay, before it scales up.
                        Sequence tweenSequence = isCrystal
                            ? Sequence.Give(delayAction,
                                Call.Give(OnLastCrystalAnimationBegin),
                                scaleUp,
                                showFX,
                                scaleDown)
                            : Sequence.Give(delayAction,
                                scaleUp,
                                showFX,
                                scaleDown);

                        // Keeps the last started sequence, which has the largest delay, so the
                        // completion steps are appended to it.
                        animationSequence = tweenSequence;

                        info.starOn.SetActive(true);
                        tweenSequence.Start(info.starOn);

                        delay += NEXT_TWEEN_DELAY;
                    }
                }
            }

            // Completion follows a further DelayTime of 1 after the last sequence; with no new
            // stars it is raised immediately.
            if (animationSequence != null)
            {
                animationSequence.AddAction(DelayTime.Give(1));
                animationSequence.AddAction(Call.Give(OnAnimationCompleted));
            }
            else
            {
                OnAnimationCompleted();
            }
        }

        /// <summary>
        /// Only reached for the star at LAST_STAR_INDEX, so that index exists here; a fresh clone
        /// is made for each call and passed to the listeners.
        /// </summary>
        private void OnLastCrystalAnimationBegin()
        {
            if (onStartHCAnimation != null)
            {
                GameObject lastStar = stars[LAST_STAR_INDEX].starOn;
                GameObject clonedStar = lastStar.Clone();
                onStartHCAnimation(clonedStar);
            }
        }

        public GameObject GetDiamodStarGameObject()
        {
            return dsAnimationStartPoint.Clone();
        }

        private void OnAnimationCompleted()
        {
            onAnimationCompleted.SafeCall();
        }

        /// <summary>
        /// Returns the suffix appended to dictionary keys; Normal and any value outside the enum
        /// both map to "_n".
        /// </summary>
        private static string PrefixForMaterialType(MaterialType material)
        {
            switch (material)
            {
                case MaterialType.Gold:
                    return "_g";
                case MaterialType.Crystal:
                    return "_c";
                default:
                    return "_n";
            }
        }
    }
}
