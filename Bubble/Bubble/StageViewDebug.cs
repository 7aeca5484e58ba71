/*
 * Listens for "exception" and "exception_debug" events, with or without a string path, and shows
 * the single error panel after the current frame ends, passing the path on to it; the debug
 * variant also sends "SetDebug". The handlers are registered in OnEnable and removed in OnDisable,
 * so the panel reacts only while this component is enabled. The loopEnd handler is empty.
 */
using UnityEngine;
using Garravel;
using System.Collections;

namespace Bubble
{
	[RequireComponent(typeof(StageView))]
	public class StageViewDebug : MonoBehaviour
	{

		public GameObject debugErrorPanel;

		public StageViewDebug()
		{
		}

		void Start()
		{
		}

		void OnEnable()
		{
			// Each event name is registered for both the parameterless and the string delegate
			// types, so dispatches with or without a path reach the same panel logic.
			EvtBase<EvtDelegate<Bubble.Board.LoopEndState>>.Register("loopEnd", OnLoopEnd);
			EvtBase<EvtDelegate>.Register("exception", OnException);
			EvtBase<EvtDelegate<string>>.Register("exception", OnException);
			EvtBase<EvtDelegate>.Register("exception_debug", OnExceptionDebug);
			EvtBase<EvtDelegate<string>>.Register("exception_debug", OnExceptionDebug);
		}

		void OnDisable()
		{
			// Removes exactly the five pairs added in OnEnable; a pair left out would keep a
			// handler on a disabled or destroyed component.
			EvtBase<EvtDelegate<Bubble.Board.LoopEndState>>.Unregister("loopEnd", OnLoopEnd);
			EvtBase<EvtDelegate>.Unregister("exception", OnException);
			EvtBase<EvtDelegate<string>>.Unregister("exception", OnException);
			EvtBase<EvtDelegate>.Unregister("exception_debug", OnExceptionDebug);
			EvtBase<EvtDelegate<string>>.Unregister("exception_debug", OnExceptionDebug);
		}

		void OnLoopEnd(Bubble.Board.LoopEndState state)
		{
		}

		void OnException()
		{
			// Parameterless dispatches forward a null path, which reaches the panel's SetPath
			// unchanged.
			OnException(null);
		}

		void OnException(string path)
		{
			StartCoroutine(ShowErrorPanel(path));
		}

		void OnExceptionDebug()
		{
			OnExceptionDebug(null);
		}

		void OnExceptionDebug(string path)
		{
			StartCoroutine(ShowDebugErrorPanel(path));
		}

		IEnumerator ShowErrorPanel(string path)
		{
			// The panel is activated only once the frame in which the event was raised has
			// finished rendering.
			yield return new WaitForEndOfFrame();
			debugErrorPanel.SetActive(true);
			debugErrorPanel.SendMessage("SetPath", path);
		}

		IEnumerator ShowDebugErrorPanel(string path)
		{
			yield return new WaitForEndOfFrame();
			debugErrorPanel.SetActive(true);
			debugErrorPanel.SendMessage("SetPath", path);
			// Sent after SetPath, so the panel already holds the path when it switches to debug
			// mode.
			debugErrorPanel.SendMessage("SetDebug");
		}
	}
}
