/*
 * Drives a prism-plus-prism effect. Start clones the burst particle system onto each ColorPoint,
 * tinted with that point's colour, and clones each flower prefab into a hidden container.
 * StartEmitBursters and StopEmitBursters play and stop the bursts. EmitFlower grows the container
 * from near zero to four times size and tints the background and shadows. For 0.6 s it emits
 * particles at the flower points in each flower's colour, then hides the container and removes the
 * tint after one second.
 */
using System.Collections.Generic;
using System.Linq;
using Bubble;
using Garravel;
using UnityEngine;

public class PrismPlusPrismHelper : MonoBehaviour {

    public ParticleSystem particlePrefab;
    public ParticleSystem[] flowerPrefabs;



    public ColorPoint[] colors; 
    public Transform[] flowers;

    private ParticleSystem[] particles;
    private ParticleSystem[] particles2;
    public GameObject flowerContainer;
    // Use this for initialization
    void Start ()
	{
	    var particlesCollection = new List<ParticleSystem>();


	    foreach (var colorPoint in colors)
	    {
	        var point = colorPoint.gameObject;
	        var particleG = particlePrefab.gameObject.InstantiateWithParent(point);
	        var particle = particleG.GetComponent<ParticleSystem>();

	        particle.startColor = colorPoint.color;
            particleG.transform.localPosition = Vector3.zero;
            particlesCollection.Add(particle);
	    }
	    particles = particlesCollection.ToArray();
	    // The list is cleared so it can be reused for the flower systems.
	    particlesCollection.Clear();

	    foreach (var parSys in flowerPrefabs)
	    {
	        var g = parSys.gameObject.InstantiateWithParent(flowerContainer);
	        g.transform.localPosition = Vector3.zero;
	        var par = g.GetComponent<ParticleSystem>();
            particlesCollection.Add(par);
	        g.SetActive(false);
	    }

	    particles2 = particlesCollection.ToArray();

	    flowerContainer.SetActive(false);
	}

    public void StartEmitBursters()
    {
        // Both burst methods do nothing until Start has built the array.
        if (particles == null)
        {
            return;
        }
        foreach (var particle in particles)
        {
            particle.Play();
        }
    }

    public void StopEmitBursters()
    {
        if (particles == null)
        {
            return;
        }
        foreach (var particle in particles)
        {
            particle.Stop();
        }
    }

    public void EmitFlower()
    {
        flowerContainer.SetActive(true);
        flowerContainer.transform.localScale = Vector3.one*0.001f;
        Garravel.EaseExponentialOut.Give(Garravel.ScaleTo.Give(Vector3.one*4, 0.6f))
            .Start(flowerContainer);

        var effects = Bubble.GemExplosionsFacade.instance;
        effects.TintShadows();
        effects.TintBackground();

        if (particles2 != null)
        {
            foreach (var particle in particles2)
            {
                particle.gameObject.SetActive(true);
            }
            // On each update, every flower system emits one particle at every child point, in that
            // flower's colour. For example, 2 systems and a flower with 3 children give 6
            // particles per update for that flower.
            Garravel.UpdateValue.Give(0, 1, 0.6f, (float rate) =>
            {
                foreach (var colorPoint in flowers)
                {
                    var color = colorPoint.GetComponent<ColorPoint>();
                    foreach (Transform point in colorPoint)
                    {
                        foreach (var particle in particles2)
                        {
                            var parTransform = particle.transform;
                            particle.startColor = color.color;

                            parTransform.position = point.position;
                            particle.Emit(1);
                        }
                    }
                }
            }).Start(flowerContainer);
        }

        Garravel.Delayed.Call(1, () =>
        {
            // The helper and the facade are checked separately because either may be destroyed
            // within the second.
            if (this)
            {
                flowerContainer.SetActive(false);
            }
            if (effects)
            {
                effects.UntintBackground();
                effects.UntintShadows();
            }
        });
    }
	
}
