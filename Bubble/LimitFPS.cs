/*
 * Busy-waits dt seconds inside each Update to cap the frame rate; Start disables it, so it only
 * runs once re-enabled.
 */
using System;
using UnityEngine;

public class LimitFPS : MonoBehaviour
{
    public double dt = 0.1;

    void Start () {
        enabled = false;
    }

    void Update () {
        var currTime = DateTime.UtcNow;

        while (true)
        {
            var newTime = DateTime.UtcNow;
            TimeSpan diff = newTime.Subtract(currTime);

            if (diff.TotalSeconds >= dt)
                break;
        }
    }
}
