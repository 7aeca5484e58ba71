/*
 * Two effect controllers. RainbowAnimation aims a beam from a prism gem at another view and
 * stretches it to their distance. It then runs the expand, a hit callback, two oscillations and a
 * collapse; the hit plays a clip on the target gem or its stub and removes the stub.
 * RocketStartAnimationController plays an Animation and checks every frame; once the animation has
 * flagged completion and its cloud particles have died out, it raises onComplete a single time.
 */
using System;
using UnityEngine;
using Garravel;

namespace Bubble{
    public class RainbowAnimation : MonoBehaviour
    {
        public AnimationClip clip;
        public Animation myAnimation { get; private set; }

        /// <summary>
        /// Target set by ProceedRainbow and read by OnRainbowExpand when the beam reaches it. It is
        /// handled as either a NodeView or a GemView.
        /// </summary>
        private MonoBehaviour otherView;
        private ActionHolder rainbowAction = new ActionHolder();
        public Transform rainbow;
        public float rainbowLength = 150f;

        private void Awake()
        {
            myAnimation = GetComponent<Animation>();
        }

        void OnDestroy()
        {
            rainbowAction.CancelAction();
        }

        /// <summary>
        /// Looks first for the stub of a node's gem, then for a stub on the target itself. Only
        /// when there is no stub does it play the clip directly on a GemView target.
        /// </summary>
        void OnRainbowExpand()
        {
            var nodeView = otherView as NodeView;
            GemStubView gemStubView = null;
            if (nodeView && nodeView.gemView)
            {
                gemStubView = nodeView.gemView.GetComponent<GemStubView>();
            }
            else
            {
                gemStubView = otherView.GetComponent<GemStubView>();
            }
            if (gemStubView)
            {
                var animation = gemStubView.GetComponent<Animation>();
                if (animation != null && clip != null)
                {
                    animation.Play(clip.name);
                }
                gemStubView.RemoveStub();
            }
            else
            {
                var gemView = otherView as GemView;
                if (gemView)
                {
                    var animation = gemView.GetComponent<Animation>();
                    if (animation != null && clip != null)
                    {
                        animation.Play(clip.name);
                    }
                }
            }
        }

        public void ProceedRainbow(GemView prismView, MonoBehaviour otherView, Transform topPanel)
        {
            this.otherView = otherView;
            var gemView = otherView as GemView;
            // Only gem targets are reparented to topPanel and have their layer updated; other
            // targets stay where they are.
            if (gemView)
            {
                otherView.transform.parent = topPanel;
                UITools.UpdateLayer(otherView.gameObject);
                NGUITools.MarkParentAsChanged(otherView.gameObject);
            }
            UITools.UpdateLayer(gameObject);
            gameObject.SetActive(true);
            // The beam is rotated to the angle of the prism-to-target vector, and its y scale
            // stretches it to the distance. For example, a distance of 300 with rainbowLength 150
            // gives a y scale of 2.
            var vector = otherView.transform.localPosition - prismView.transform.localPosition;
            transform.localRotation = Quaternion.Euler(0, 0, Garravel.Vector3Extensions.Angle2(vector));
            transform.localScale = new Vector3(1, vector.magnitude/rainbowLength, 1);
            const float duration = 0.14f;
            var targetPosition = new Vector3(0, 75, 0);
            var targetScale = new Vector3(1.2f, 1f, 0f);
            rainbow.gameObject.SetActive(true);
            rainbow.localPosition = new Vector3(0, 8, 0);
            rainbow.localScale = new Vector3(0.5f, 0.1f, 0);
            var expand = EaseSineInOut.Give(MoveLocalTo.Give(targetPosition, duration));
            var resize = EaseSineInOut.Give(ScaleTo.Give(targetScale, duration));
            var appear = Simultaneity.Give(expand, resize);
            var call = Call.Give(() =>
            {
                // Snapping to the final values makes the end state exact before the hit is
                // handled.
                rainbow.transform.localPosition = targetPosition;
                rainbow.transform.localScale = targetScale;
                OnRainbowExpand();
            });
            const float random = 0.12f;
            // Two repeats of a 0.12 s narrowing and a 0.12 s widening take 0.48 s. The collapse
            // then moves the beam to y 150 and shrinks it over 0.2 s.
            var oscillate = Repeat.Give(Sequence.Give(ScaleTo.Give(new Vector3(0.8f, 1), random), ScaleTo.Give(new Vector3(1.2f, 1), random)), 2);
            var collapse = Simultaneity.Give(EaseSineInOut.Give(MoveLocalTo.Give(new Vector3(0, 150), 0.2f)), EaseSineInOut.Give(ScaleTo.Give(new Vector3(0.4f, 0.1f), 0.2f)));
            rainbowAction.StartAction(
                Sequence.Give(appear, call, oscillate, collapse),
                rainbow.gameObject);
        }
    }

    [RequireComponent(typeof(Animation))]
    public class RocketStartAnimationController : MonoBehaviour
    {
        public ParticleSystem cloudParticles;

        private Animation myAnimation;
        private bool animationCompletd = false;
        /// <summary>
        /// Counts as finished when there is no cloud system, or when it has stopped and holds no
        /// live particles.
        /// </summary>
        private bool particlesCompleted
        {
            get
            {
                return cloudParticles == null || (!cloudParticles.isPlaying && cloudParticles.particleCount <= 0); 
            }
        }

        public event Action onComplete;

        void Awake()
        {
            myAnimation = GetComponent<Animation>();
            Reuse();
        }

        private void Reuse()
        {
            animationCompletd = false;
            myAnimation.Stop();
            myAnimation.Rewind();
            if (cloudParticles)
            {
                cloudParticles.Stop();
                cloudParticles.Clear();
            }
        }

        void OnComplete()
        {
            animationCompletd = true;
        }

        /// <summary>
        /// Resetting the flag keeps IsCompleted false until the animation flags completion again.
        /// </summary>
        public void Play()
        {
            transform.localScale = Vector3.one;
            animationCompletd = false;
            myAnimation.Play();
        }

        public bool IsCompleted()
        {
            return animationCompletd && particlesCompleted;
        }

        void Update()
        {
            if (IsCompleted())
            {
                Garravel.DataUtils.SafeCall(onComplete);
                // Clearing the handlers means each subscription fires once, even though
                // IsCompleted stays true on later frames.
                onComplete = null;
            }
        }
    }
}
