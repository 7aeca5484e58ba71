/*
 * Gift box removal effect. Play stores the callbacks through the base class, then fades the sprite
 * out over 0.4 s, starts the particles, tints the background and shadows, and plays the configured
 * sound unless it is unknown. The tint is undone after 0.6 s, and the flash callback runs through
 * a zero-delay call. Reuse restores the sprite's alpha so a reused instance is visible again.
 */
using System;
using Garravel;
using UnityEngine;

namespace Bubble
{
    public class GiftBoxAnimation : GemDestroyAnimation
    {

        public GameObject sprite;
        public ParticleSystem particles;

        public SoundType soundOnExplode;

        Garravel.ActionHolder action = new Garravel.ActionHolder();

        public GiftBoxAnimation()
        {

        }

        public override float duration
        {
            get { return 1f; }
        }

        public override float delay
        {
            get { return 0f; }
        }
        
        public override void Play(Garravel.Call.Delegate onDestroy, GemView gemView, Gem gem, Match match, StageView stage, Garravel.Call.Delegate onAnimDestroyFlash = null)
        {
            base.Play(onDestroy, gemView, gem, match, stage, onAnimDestroyFlash);
            StartAnimation();
        }

        protected override void Reuse()
        {
            base.Reuse();
            var uiSprite = sprite.GetComponent<UISprite>();
            if (uiSprite)
            {
                uiSprite.alpha = 1;
            }
        }

        void StartAnimation()
        {
            action.StartAction(Garravel.Sequence.Give(Garravel.DelayTime.Give(0), Garravel.FadeUIWidgetTo.Give(0, 0.4f)), sprite);
            particles.Play();
            GemExplosionsFacade.instance.TintBackground();
            GemExplosionsFacade.instance.TintShadows();
            if (soundOnExplode != SoundType.unknown)
            {
                SoundManager.instance.PlaySound(soundOnExplode);
            }
            Garravel.Delayed.Call(0.6f, () =>
            {
                var instance = GemExplosionsFacade.instance;
                // The facade instance is checked again because it may be gone when the delayed
                // call fires.
                if (instance)
                {
                    instance.UntintBackground();
                    instance.UntintShadows();
                }
            });
            Garravel.Delayed.Call(0f, PerformOnAnimDestroyFlash);
        }

    }
}
