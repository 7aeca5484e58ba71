using Garravel;
using UnityEngine;

namespace Bubble
{
    /// <summary>
    /// The whirl's view: its rotor spins while the whirl moves the gems around it.
    /// </summary>
    public class WhirlView : MonoBehaviour
    {
        public Transform rotor;
        /// <summary>
        /// Seconds the rotor turns before the gems start to move.
        /// </summary>
        public float spinUpDuration = 0.2f;
        public float degreesPerSecond = 360f;

        public bool animated { get; set; }

        private BaseAction spin;
        private ulong spinToken;

        /// <summary>
        /// Starts the spin and returns the delay after which the gems may move.
        /// </summary>
        public float StartRotating()
        {
            StopRotating();
            spin = RepeatForever.Give(RotateBy.Give(new Vector3(0f, 0f, -degreesPerSecond), 1f));
            spinToken = spin.token;
            spin.Start(rotor ? rotor.gameObject : gameObject);
            return spinUpDuration;
        }

        public void StopRotating()
        {
            if (spin != null)
            {
                spin.Abort(spinToken);
                spin = null;
            }
        }

        private void OnDestroy()
        {
            StopRotating();
        }
    }
}
