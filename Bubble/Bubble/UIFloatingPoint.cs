/*
 * Animates a label that shows a point value. After 0.2 s it becomes visible, then rises 20 units
 * over 0.8 s while it scales in, holds and scales out, and finally calls a finish callback. The
 * points property keeps the label text in step with the stored number, so a caller can raise the
 * shown value while the animation runs. The animation is held in an ActionHolder, which is
 * cancelled on replay and on destroy.
 */
using Garravel;
using UnityEngine;
using Bubble;

namespace Bubble
{
    public class UIFloatingPoint : MonoBehaviour
    {
        public UILabel label;

        private ActionHolder actionHolder = new ActionHolder();

        private int _points;

        public int points
        {
            get
            {
                return _points;
            }
            set
            {
                _points = value;
                label.text = _points.ToString();
            }
        }

        public void Play(int value, EvtDelegate onFinish, Color color)
        {
            // Cancels any animation still running, so a reused instance starts again from a clean
            // state.
            actionHolder.CancelAction();

            // The label stays invisible and at scale zero until the seek call fires after the 0.2
            // s delay.
            label.alpha = 0.0f;
            points = value;
            label.color = color;
            transform.localScale = Vector3.zero;

            ActionInterval moveAction = EaseSineInOut.Give(MoveLocalBy.Give(Vector3.up * 20f, 0.8f));
            ActionInterval scaleToAction = EaseElasticOut.Give(ScaleTo.Give(Vector3.one, 0.4f));
            ActionInterval delayAction = DelayTime.Give(0.3f);
            ActionInterval scaleZeroAction = EaseExponentialIn.Give(ScaleTo.Give(Vector3.zero, 0.1f));

            // Scale timeline: 0.4 + 0.3 + 0.1 = 0.8 s, the same length as the 0.8 s rise, so both
            // parts of the Simultaneity end together.
            Sequence scaleAction = Sequence.Give(scaleToAction, delayAction, scaleZeroAction);

            Call seek = Call.Give(() =>
            {
                if (this)
                    label.alpha = 1.0f;
            });

            Call onFinishAction = Call.Give(() =>
            {
                // The holder is cleaned up only if the component still exists, but onFinish runs
                // either way.
                if (this)
                {
                    actionHolder.Cleanup();
                }
                if (onFinish != null)
                {
                    onFinish();
                }
            });

            FiniteTimeAction delay = DelayTime.Give(0.2f);

            Sequence seq = Sequence.Give(delay, seek, Simultaneity.Give(moveAction, scaleAction), onFinishAction);
            actionHolder.StartAction(seq, gameObject);
        }

        protected void OnDestroy()
        {
            actionHolder.CancelAction();
        }
    }
}
