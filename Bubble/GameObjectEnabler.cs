/*
 * Combines named on/off requests into the object's active state. In and-mode every known key must
 * be on, with at least one key present; otherwise any key that is on suffices. sum counts the keys
 * currently on.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameObjectEnabler : MonoBehaviour
 {
    int sum;
    public bool and = true;
    Dictionary<string, bool> requests = new Dictionary<string, bool>();

    public void SetActive(bool active, string key)
    {
        bool request;
        if (requests.TryGetValue(key, out request))
        {
            if (active != request)
            {
                requests[key] = active;
                sum += (active ? 1 : -1);
            }
        }
        else
        {
            requests.Add(key, active);
            // A new key that is off still counts toward requests.Count, so in and-mode it blocks
            // activation until it is switched on.
            sum += (active ? 1 : 0);
        }

        bool newActive = and ? (sum == requests.Count && sum > 0) : (sum > 0);

        if (newActive != gameObject.activeSelf)
            gameObject.SetActive(newActive);
    }
 }
