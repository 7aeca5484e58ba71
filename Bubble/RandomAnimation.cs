/*
 * Plays idle clips back to back in a pseudo-random order: Awake precomputes an index sequence, and
 * each clip, once started, schedules the next through a delayed call held in currentIdleAction,
 * which is cancelled on replay and on destroy.
 */
using UnityEngine;
using System.Collections.Generic;
using Garravel;

public class RandomAnimation : MonoBehaviour
{
    public AnimationClip[] idleAnimations;
    public Animation anim;

    private int[] idleAnimationsIndices;
    private int idleAnimCounter;
    private ActionHolder currentIdleAction;

    private List<ActionHolder> actions = new List<ActionHolder>();

    void Awake()
    {
        idleAnimationsIndices = new int[idleAnimations.Length * 6];
        for(int i = 0; i < idleAnimationsIndices.Length; ++i)
        {
            int index = UnityEngine.Random.Range(0, idleAnimations.Length);

            // Avoids back-to-back repeats by stepping to the next clip: with 3 clips, previous 2
            // and roll 2 gives 0; with one clip it stays 0.
            if (i > 0 && index == idleAnimationsIndices[i - 1])
                index = (index + 1) % idleAnimations.Length;

            idleAnimationsIndices[i] = index;
        }
    }

    void Start ()
    {
        PlayNextIdleAnim();
    }

    void OnDestroy()
    {
        currentIdleAction.CancelAction();
        actions.CancelAllActions();
        actions.CleanupAllActions();
    }

    public void PlayNextIdleAnim()
    {
        currentIdleAction.CancelAction();

        var idleClip = idleAnimations[idleAnimationsIndices[idleAnimCounter]];
        idleAnimCounter = (idleAnimCounter + 1) % idleAnimationsIndices.Length;

        float delay = idleClip.length;
        anim.Play(idleClip.name);
        currentIdleAction.SetAction(Garravel.Delayed.Call(delay, PlayNextIdleAnim, null));
    }
}
