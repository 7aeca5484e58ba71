using System.Collections;
using UnityEngine;

namespace Quaravel.Utilities
{
    /// <summary>
    /// A behaviour that only hosts coroutines for classes that are not behaviours themselves.
    /// </summary>
    internal class Coroutiner : MonoBehaviour
    {
        public void InitiateCoroutine(IEnumerator pRoutine)
        {
            StartCoroutine(pRoutine);
        }
    }
}
