/*
 * Shows objective particles when destroyed matches remove things that count toward the level's
 * objective. For each destroyed match, FilterDestroyedMatches picks a handler by objective name;
 * obstacle handlers look up the obstacle's view, gem handlers use the gem itself. The display
 * methods capture the node position relative to the gems camera, then, when destruction begins,
 * emit particles there and half a second later dispatch ogmovde with the key or gem type. Each
 * obstacle or gem gets particles at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bubble;
using Bubble.Extensions;
using Bubble.Extensions.Lollon;
using Bubble.Extensions.Mine;
using Bubble.Extensions.Obstacles;
using Bubble.Extensions.UberGem;
using UnityEngine;

public class ObjectiveParticlesMatchDetector : BubbleObjectBase, IDestroyFilter
{
	private StageView stageView;
	private GameModeCompleteDetector gameModesController;

	private Dictionary<string, object> gemTypeToParticles;
	private ObjectiveGenericParticles genericObjectiveParticles;

	/// <summary>
	/// Obstacles already given particles; nothing here removes entries, so later destroy passes
	/// never emit for them again.
	/// </summary>
	private HashSet<IObstacleBaseBehaviour> displayedParticles = new HashSet<IObstacleBaseBehaviour>();

	public ObjectiveParticlesMatchDetector(StageView stageView, GameModeCompleteDetector gameModesController,
		ObjectiveGenericParticles[] objectiveParticles)
	{
		this.stageView = stageView;
		this.gameModesController = gameModesController;

		// The first element is the generic emitter, so at least one entry is required; entries
		// with a related gem type are also indexed by it, a later duplicate type replacing an
		// earlier one.
		genericObjectiveParticles = objectiveParticles[0];
		gemTypeToParticles = new Dictionary<string, object>();
		for (var i = 0; i < objectiveParticles.Length; ++i)
		{
			var obstacleGenericParticle = objectiveParticles[i];
			if (!string.IsNullOrEmpty(obstacleGenericParticle.relatedGemType))
				gemTypeToParticles[obstacleGenericParticle.relatedGemType] = obstacleGenericParticle;
		}
	}

	public void OnEnter()
	{
	}

	public void OnExit()
	{
	}

    public void FilterDestroyedMatches(HashSet<Match> destroyed)
    {
        var objective = gameModesController.objective;
        foreach (var match in destroyed)
        {
            // Crate and steel objectives share the Crate type and are split by its steel flag;
            // uber and any unlisted objective show nothing.
            switch (objective)
            {
                case "cotton":
                    ProcessObstacle<Cotton>(match);
                    break;
                case "crate":
                    ProcessObstacle<Crate>(match, crate => crate.steel);
                    break;
                case "ice":
                    ProcessObstacle<Ice>(match);
                    break;
                case "crystal":
                    ProcessObstacle<Crystal>(match);
                    break;
                case "net":
                    ProcessObstacle<Net>(match);
                    break;
                case "bats":
                    ProcessObstacle<Bat>(match);
                    break;
                case "steel":
                    ProcessObstacle<Crate>(match, crate => !crate.steel);
                    break;
                case "mine":
                    ProcessMine(match);
                    break;
                case "lolloon":
                    ProcessLolloon(match);
                    break;
                case "giftbox":
                    ProcessGiftbox(match);
                    break;
                case "color":
                    ProcessColor(match);
                    break;
                case "uber":
                    break;
            }
        }
    }

    private void ProcessObstacle<T>(Match match, Func<T, bool> shouldOmit = null) where T : BubbleObject<T>, IObstacleBaseBehaviour
	{
		var destroyedChilds = match.GetDestroyedChilds<T>();
		foreach (var childDestroy in destroyedChilds)
		{
			var nObject = childDestroy.nObject;
			var obstacle = nObject as IObstacleBaseBehaviour;
			// Skips obstacles that are absent, not yet destroyed or excluded by shouldOmit; a
			// missing view leaves viewGO null, which DisplayParticlesForObstacle ignores.
			if (nObject == null || !obstacle.destroyed || (shouldOmit != null && shouldOmit(nObject as T)))
				continue;

			GameObject viewGO;
			stageView.viewByNodeObject.TryGetValue(nObject as BubbleObjectBase, out viewGO);
			DisplayParticlesForObstacle(childDestroy.node, viewGO, obstacle);
		}
	}

	private void ProcessColor(Match match)
	{
		foreach (var gem in match.destroyedGems)
		{
			// Color objectives use the emitter registered for the gem's own type instead of the
			// generic one.
			if (gem != null && gem.IsDestroyedInPopMode())
			{
				DisplayParticlesForGem(gem, false);
			}
		}
	}

	private void ProcessMine(Match match)
	{
		foreach (var gem in match.destroyedGems)
		{
			if (gem != null && gem.GetIsMine() && !match.GetMatchLoose())
				DisplayParticlesForGem(gem, true);
		}
	}

	private void ProcessLolloon(Match match)
	{
		foreach (var gem in match.destroyedGems)
		{
			if (gem != null && gem.IsLollon() && gem.destroyed)
				DisplayParticlesForGem(gem, true);
		}
	}

	private void ProcessGiftbox(Match match)
	{
		foreach (var gem in match.destroyedGems)
		{
			if (gem != null && gem.GetIsGiftBox() && gem.destroyed)
				DisplayParticlesForGem(gem, true);
		}
	}

	private void DisplayParticlesForObstacle(Node node, GameObject viewGO, IObstacleBaseBehaviour obstacle)
	{
		if (viewGO == null)
			return;
		
		if (displayedParticles.Contains(obstacle))
			return;

		var obstacleView = viewGO.GetComponent<ObstacleView>();
		if (obstacleView == null)
			return;
		
		displayedParticles.Add(obstacle);

        var nView = stageView.GetNodeView(node);
        var gemsCamera = GameplayHelpers.gemsCamera;
        var relativePosition = (nView.transform.position - gemsCamera.transform.position);

        EvtDelegate particlesDelegate = () =>
        {
            Garravel.Delayed.Call(0.5f, () => { Evt<string>.Dispatch("ogmovde", (obstacle as INodeObject).key); });
            genericObjectiveParticles.Emit(relativePosition);
        };

        // If the view is already animating its destruction, a hook would come too late, so
        // particles fire now; otherwise they wait for the animation to begin.
        if (obstacleView.underDestroy)
            particlesDelegate();
        else
            obstacleView.onAnimBegin += particlesDelegate;
    }

	private void DisplayParticlesForGem(Gem gem, bool generic)
	{
		if (gem == null)
			return;
		var node = gem.parent;
		if (node == null)
			return;

		if (gem.ext.ContainsKey("obj_particles"))
		{
			// we already displaying particles for this object
			return;
		}

		// Only the key matters; adding it before subscribing stops a second call from attaching
		// another handler.
		gem.ext.Add("obj_particles", null);
		
		var nView = stageView.GetNodeView(node);
		var gemsCamera = GameplayHelpers.gemsCamera;
		var relativePosition = (nView.transform.position - gemsCamera.transform.position);

		// This branch reads gem.type only when the delayed dispatch runs, while the typed branch
		// reads it when destruction begins and uses it to pick that type's emitter, logging an
		// error if none is registered.
		if (generic)
		{
			gem.onDestroyBegin += () =>
			{
				Garravel.Delayed.Call(0.5f, () => { Evt<string>.Dispatch("ogmovde", gem.type); });
				genericObjectiveParticles.Emit(relativePosition);
			};
		}
		else
		{
			gem.onDestroyBegin += () =>
			{
				var type = gem.type;
				Garravel.Delayed.Call(0.5f, () => { Evt<string>.Dispatch("ogmovde", type); });

				object o; 
				gemTypeToParticles.TryGetValue(type, out o);
				
				if (o != null)
					(o as ObjectiveGenericParticles).Emit(relativePosition);
				else
					Debug.LogError($"Missing particles emitter for gem type '{type}'.");
			};
		}
	}
}
