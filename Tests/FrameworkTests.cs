/*
 * Covers the Garravel pieces the game is built on: named events and queries, the state machine
 * with its transitions and stored values, the object pool, JSON and the obscured value types. The
 * constructor runs TestWorld.Init before each test. Event names carry a fwTest prefix. Handlers
 * added under shared names such as StartLevel are removed at the end of the test that adds them.
 */
using System.Collections.Generic;
using System.Linq;
using ApplicationFlowStates;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;
using UnityEngine;
using Xunit;

public class FrameworkTests
{
	public FrameworkTests() { TestWorld.Init(); }

	[Fact]
	public void EventReachesHandlersInOrderUntilUnregistered()
	{
		var calls = new List<string>();
		EvtDelegate first = () => calls.Add("first");
		EvtDelegate<int> second = n => calls.Add("second " + n);
		Evt.Register("fwTestEvent", first);
		// Handlers are kept per delegate type under one name. first and third share the
		// no-argument list, whether they are added through Evt or through EvtBase<EvtDelegate>,
		// while second goes into the int list.
		Evt.Register<int>("fwTestEvent", second);
		EvtBase<EvtDelegate>.Register("fwTestEvent", () => calls.Add("third"));

		Evt.Dispatch("fwTestEvent");
		Evt<int>.Dispatch("fwTestEvent", 7);
		Evt.Unregister("fwTestEvent", first);
		EvtBase<EvtDelegate<int>>.Unregister("fwTestEvent", second);
		Evt.Dispatch("fwTestEvent");
		Evt<int>.Dispatch("fwTestEvent", 8);

		// Trace: the plain dispatch calls first and then third, in the order they were registered.
		// The int dispatch calls second with 7. After the removals only third answers the plain
		// dispatch, and the int dispatch of 8 reaches no handler.
		Assert.Equal(new[] { "first", "third", "second 7", "third" }, calls);
	}

	[Fact]
	public void QuerryAnswersWithTheRegisteredResponder()
	{
		QuerryDelegate<int> responder = () => 12;
		// With no responder registered, Ask answers default(int), which is 0.
		Assert.Equal(0, Querry<int>.Ask("fwTestMoves"));
		EvtBase<QuerryDelegate<int>>.Register("fwTestMoves", responder);
		Assert.Equal(12, Querry<int>.Ask("fwTestMoves"));
		EvtBase<QuerryDelegate<int>>.Unregister("fwTestMoves", responder);
		Assert.Equal(0, Querry<int>.Ask("fwTestMoves"));
	}

	[Fact]
	public void TransitionLeavesOneStateAndEntersTheNext()
	{
		var machine = new StateMachine();
		var presentation = new StateGamePlayPresentation(machine, "presentation");
		var next = new State(machine, "next");
		presentation.next = new Transition(presentation, next);
		var order = new List<string>();
		EvtDelegate onStart = () => order.Add("StartLevel");
		Evt.Register("StartLevel", onStart);
		presentation.next.onTransition += () => order.Add("transition " + presentation.IsActive + " " + next.IsActive);
		int updates = 0;
		next.onUpdate += () => updates++;

		machine.Enter();
		Assert.True(presentation.IsActive);
		Evt.Dispatch("presentationEnds");
		// The second presentationEnds finds the state already left, so StartLevel and the
		// transition each happen only once.
		Evt.Dispatch("presentationEnds");
		Host.RunFrames(3);
		machine.Exit();
		Host.RunFrames(2);
		Evt.Unregister("StartLevel", onStart);

		// StartLevel is dispatched before the transition's handler runs, and that handler sees
		// both states inactive: the old state is left before the new one is entered.
		Assert.Equal(new[] { "StartLevel", "transition False False" }, order);
		Assert.False(presentation.IsActive);
		Assert.False(next.IsActive);
		// next is updated once in each of the three frames before machine.Exit, and not at all in
		// the two frames after it.
		Assert.Equal(3, updates);
	}

	[Fact]
	public void StoredValuesAreSharedByTheStatesOfAMachine()
	{
		var machine = new StateMachine();
		machine.StoreValue("gameWillComplete", (ObscuredBool)true);
		Assert.True(machine.GetStruct<ObscuredBool>("gameWillComplete"));
		machine.CleanValue("gameWillComplete");
		// A cleaned key reads back as the default ObscuredBool, which is false.
		Assert.False(machine.GetStruct<ObscuredBool>("gameWillComplete"));
	}

	[Fact]
	public void PooledObjectGivenBackIsHandedOutAgain()
	{
		var pool = new GameObject("pool").AddComponent<Pool>();
		var prefab = new GameObject("splash");
		prefab.AddComponent<PoolObjectCleanCodeHelper>().scale = true;
		var parent = new GameObject("parent");

		var first = pool.PopInstance(prefab, parent);
		Assert.Same(parent.transform, first.transform.parent);
		Assert.True(first.activeSelf);
		first.transform.localScale = new Vector3(3, 3, 3);
		pool.PushInstance(prefab, first);
		Assert.False(first.activeSelf);
		// Because the helper's scale flag is set, pushing the instance back deactivates it and
		// resets the scale of 3 back to one.
		Assert.Equal(Vector3.one, first.transform.localScale);

		Assert.Same(first, pool.PopInstance(prefab, parent));
		// The pool held only the one instance, so the second pop builds a new object.
		Assert.NotSame(first, pool.PopInstance(prefab, parent));
		Host.DestroyAll();
	}

	[Fact]
	public void JsonEncodeThenDecodeGivesANestedDictionaryBack()
	{
		var data = new Dictionary<string, object> {
			{ "name", "level 1" },
			{ "moves", 20 },
			{ "goals", new Dictionary<string, object> { { "gems", new List<object> { 1, 2, 3 } }, { "hard", true } } },
		};
		var back = (IDictionary<string, object>)JSON.Decode(JSON.Encode(data));
		var goals = (IDictionary<string, object>)back["goals"];
		Assert.Equal("level 1", back["name"]);
		// Convert is used because the decoder's numeric type isn't assumed to be int.
		Assert.Equal(20, System.Convert.ToInt32(back["moves"]));
		Assert.Equal(new object[] { 1, 2, 3 }, ((System.Collections.IEnumerable)goals["gems"]).Cast<object>().Select(System.Convert.ToInt32).Cast<object>());
		Assert.Equal(true, goals["hard"]);
	}

	[Fact]
	public void ObscuredIntCountsAndSavesLikeAnInt()
	{
		var lives = new Scalar(4, 0, 5);
		var changes = new List<int>();
		lives.onChange += (old, value, change) => changes.Add(value);
		lives.Add(3);
		lives.Add(-1);
		Assert.Equal(4, lives.GetValue());
		Assert.True(lives.CanAdd(1));

		ObscuredInt stored = lives.GetValue();
		stored++;
		ObscuredPrefs.SetInt("fwTestLives", stored);
		Assert.True(stored == 5 && stored > 4);
		Assert.Equal(5, ObscuredPrefs.GetInt("fwTestLives"));
		// Trace: 4 + 3 stops at 5, and 5 - 1 gives 4, so onChange reports 5 and then 4. Adding 1
		// to 4 still fits, so CanAdd(1) is true.
		Assert.Equal(new[] { 5, 4 }, changes);
	}
}
