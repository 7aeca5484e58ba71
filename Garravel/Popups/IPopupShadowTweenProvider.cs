/*
 * Contract for the popup shadow animation: set up on a shadow object, then shown, hidden with
 * optional completion callbacks, or hidden at once.
 */
using System;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Garravel
{
    public interface IPopupShadowTweenProvider
    {
        void Initialize(GameObject shadow);
        void Cleanup();
        void Show(Action onComplete = null);
        void Hide(Action onComplete = null);
        void HideInstantly();
    }
}
