/*
 * Emits a burst of particles from a point and steers each one over its lifetime toward a target
 * position, with a sideways wobble. Emit creates the burst and schedules onParticleHitTarget for
 * the burst's mean lifetime. Update then rewrites every live particle each frame, in edit mode as
 * well. The particle buffer is allocated once in Awake at maxParticlesCount, so at most that many
 * particles are read and steered per frame.
 */
using UnityEngine;
using Garravel;

[ExecuteInEditMode]
public class ObjectiveGenericParticles : MonoBehaviour
{
	public event System.Action<ObjectiveGenericParticles> onParticleHitTarget;

	public float startSize = 1f;
	public float startSizeVariance;
	public float particleLifeTime = 1f;
	public float particleLifeTimeVariance;
	public Color color;

	public float moveVelocity;
	public AnimationCurve moveVelocityOverTime;

	public float initialSpeed;
	public float endingSpeed;
	public float time;
	public float initialPhaseWeight = 0.2f;

	public float moveToTargetFromProgress;
	public float moveToTargetEasingMagnitude = 1000f;

	public float woobleMagnitude = 1f;
	public float woobleFrequency = 0.01f;
	public float woobleFromProgress;

	public int maxParticlesCount = 100;
	public int particlesOnSingleEmit = 10;

	[System.NonSerialized]
	public string relatedGemType;
	[System.NonSerialized]
	public int index;

	private ParticleSystem myParticleSystem;
	private ParticleSystem.Particle[] myParticles;

	private int firstUsedIndex;
	private int lastUsedIndex;

	private Vector3 targetPosition;

	public void SetTargetPosition(Vector3 value)
	{
		targetPosition = value;
	}

	public void Emit(Vector2 position)
	{
		ParticleSystem myPS = this.myParticleSystem;
		int count = this.particlesOnSingleEmit;
		float time = 0;

		var emitParams = new ParticleSystem.EmitParams ();
		emitParams.position = position;
		emitParams.startColor = color;

		// Each particle gets a random direction scaled by moveVelocity, plus a lifetime and a size
		// drawn uniformly within plus or minus their variance.
		while (count-- > 0)
		{
			emitParams.velocity = MathUtils.RandomNormal2() * this.moveVelocity;
			emitParams.startLifetime = Random.Range(this.particleLifeTime - this.particleLifeTimeVariance, this.particleLifeTime + this.particleLifeTimeVariance);
			emitParams.startSize = Random.Range(this.startSize - this.startSizeVariance, this.startSize + this.startSizeVariance);

			time += emitParams.startLifetime;
			myPS.Emit(emitParams, 1);
		}

		// This is the mean lifetime of the burst; lifetimes of 0.8, 1.0 and 1.2 schedule the event
		// at 1.0 s.
		time /= this.particlesOnSingleEmit;

		Scheduler scheduler = Scheduler.Instance;
		if (scheduler != null) scheduler.Schedule(this.OnParticleHitTarget, time);
	}

	private void OnParticleHitTarget()
	{
		if (this.onParticleHitTarget != null) this.onParticleHitTarget(this);
	}

	protected void Awake()
	{
		this.Initialize();
	}

	protected void OnDestroy()
	{
		Scheduler scheduler = Scheduler.Instance;
		if (scheduler != null) scheduler.Unschedule(this.OnParticleHitTarget);
	}

	protected void Update()
	{
		ParticleSystem.Particle[] myParticles = this.myParticles;

        float smoothDeltaTime = Time.smoothDeltaTime;
        int count = myParticleSystem.GetParticles(myParticles);
        if (count <= 0)
            return;

        float moveToTargetFromProgress = Mathf.Clamp(this.moveToTargetFromProgress, 0f, 1f);
        float woobleFromProgress = Mathf.Clamp(this.woobleFromProgress, 0f, 1f);

        // These rescale the rest of the life to 0..1. With a start of 0.6 the coefficient is 2.5,
        // so a progress of 0.8 maps to 0.2 × 2.5 = 0.5.
        float target_coeff = 1f / (1f - moveToTargetFromProgress);
        float wooble_coeff = 1f / (1f - woobleFromProgress);

        for (int i = 0; i < count; i++)
        {
            ParticleSystem.Particle p = myParticles[i];

            // The particle's lifetime counts down, so progress runs from 0 at birth to 1 at death.
            float progress = 1f - p.lifetime / p.startLifetime;

            float targetPathProgress = Mathf.Max(0, progress - moveToTargetFromProgress) * target_coeff;
            float woobleProgress = Mathf.Max(0, (progress - woobleFromProgress) * wooble_coeff);

            // Before half life, sin to the tenth power stays near zero except around its peak of 1
            // at a quarter of the life. After half life, plain sin is negative, reaching -1 at
            // three quarters, so the wobble flips side.
            float woobleMagnitudeProgress = progress < 0.5f ? Mathf.Pow(Mathf.Sin(progress * 2 * Mathf.PI), 10) : Mathf.Sin(progress * 2 * Mathf.PI);

            Vector3 vector = targetPosition - p.position;
            // The wobble phase follows the remaining distance plus speed, so the sideways swing
            // changes as the particle closes in.
            float distanceToTarget = vector.magnitude + p.velocity.magnitude;
            Vector3 directionToTarget = vector.normalized;
            // Even and odd particles swing to opposite sides of the path.
            Vector3 directionRotatedLeft = (i % 2 == 0) ? new Vector3(directionToTarget.y, -directionToTarget.x, 0) : new Vector3(-directionToTarget.y, directionToTarget.x, 0);

            targetPathProgress = MathUtils.EaseExponentialIn(targetPathProgress, moveToTargetEasingMagnitude);
            p.velocity = p.velocity.normalized * moveVelocity * moveVelocityOverTime.Evaluate(progress);
            // The lerp is applied to the current position every frame, so the pull toward the
            // target compounds. The wobble offset and a velocity step are then added.
            p.position = Vector3.Lerp(p.position, targetPosition, targetPathProgress) + directionRotatedLeft * woobleMagnitudeProgress * Mathf.Sin(distanceToTarget * woobleFrequency * Mathf.PI * 2) * woobleMagnitude * woobleProgress + p.velocity * smoothDeltaTime;
            myParticles[i] = p;
        }

        myParticleSystem.SetParticles(myParticles, count);
    }

	private void Initialize()
	{
		this.myParticleSystem = this.SafeComponent<ParticleSystem>();
		this.myParticles = new ParticleSystem.Particle[this.maxParticlesCount];
	}
}
