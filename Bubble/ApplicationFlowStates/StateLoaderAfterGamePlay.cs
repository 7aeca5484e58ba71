/*
 * Tears down gameplay and returns to the map, reusing the before-gameplay loader's construction
 * and overriding its Load coroutine. A frame passes between steps: the board is hidden and then
 * destroyed, unused assets are unloaded, garbage is collected, and the map is shown before music
 * starts and onLoadCompleted fires.
 */
using Garravel;
using GameMap;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

namespace ApplicationFlowStates
{
	public class StateLoaderAfterGamePlay : StateLoaderBeforeGamePlay
	{
		public StateLoaderAfterGamePlay(StateMachine machine, string name, DataLibrary dataLibrary, GameObject levelLoader, Action hideMapView, Action<Action> showMapView)
			: base(machine, name, dataLibrary, levelLoader, hideMapView, showMapView)
		{
		}

		protected override void OnEnter()
		{
			base.OnEnter();

			// Under adaptive measuring, the pool session name is emptied on entry.
			if (SmartPool.adaptiveMeasure && SmartPool.instance)
			{
				SmartPool.instance.sessionName = ""; //'clear sessions' instead of evicting eviticition policy
			}
		}

		protected override IEnumerator Load()
		{
			int step = 0;

			var data = dataLibrary.sessionData;

			dataLibrary.Synchronize();
			ActionManager.AbortAllActions();

			// reset session
			if (data.boardRunner)
			{
				data.boardRunner.gameObject.SetActive(false);
			}

			UpdateLoader(++step, 6);
			yield return null;

			// reset session
			if (data.boardRunner)
			{
				GameObject.Destroy(data.boardRunner.gameObject);
				data.boardRunner = null;
			}

			UpdateLoader(++step, 6);
			yield return null;

			Resources.UnloadUnusedAssets();

			UpdateLoader(++step, 6);
			yield return null;

			System.GC.Collect();

			UpdateLoader(++step, 6);
			yield return null;

			// The coroutine yields a frame at a time until showMapView calls back, so the map is
			// ready before the final steps.
			var waitingForMapLoadAndShow = true;
			showMapView(() =>
			{
				waitingForMapLoadAndShow = false;
			});

			while (waitingForMapLoadAndShow)
			{
				yield return null;
			}

			UpdateLoader(++step, 6);
			yield return null;

			MonoSingleton<ThemeMusic>.instance.PlayMusic(MusicType.MAP_MUSIC);

			yield return null;

			onLoadCompleted.Perform();
		}
	}
}
