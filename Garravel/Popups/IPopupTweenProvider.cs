/*
 * Contract for tweening a popup's container in or out with optional completion callbacks, for
 * cancelling one container's tween, and for setup and cleanup.
 */
using System;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Garravel
{
    public interface IPopupTweenProvider
    {
        void Initialize();
        void Cleanup();
        void MoveIn(GameObject popupGameObject, Action onComplete = null);
        void MoveOut(GameObject popupGameObject, Action onComplete = null);
        void Cancel(GameObject popupGameObject);
    }
}
