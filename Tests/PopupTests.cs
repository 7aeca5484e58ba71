/*
 * Drives PopupManager through a bare NGUI hierarchy built in the constructor: a popups layer panel
 * at depth 1000 and a shadow sprite, both wired to the manager before Initialize. Test popups come
 * from Make, which writes each queued, showed, hiden and closed event to one shared log, so a test
 * can check the exact order of the manager's steps. Time moves on only through Host. A popup
 * counts as shown only when its state is Showed and the manager holds it as the current popup.
 * Destroyed popups are checked with Unity's == null.
 */
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using Xunit;

public class PopupTests
{
	/// <summary>A popup that closes itself on the back button, as the game's popups do.</summary>
	class BackClosingPopup : AdjustablePopup
	{
		public bool detach;
		/// <summary>
		/// Set in a test to make a child stay open when its parent closes.
		/// </summary>
		public override bool DeatachOnParentClose { get { return detach; } }
		protected override void OnEscapeButton() { Close(); }
	}

	readonly PopupManager manager;
	readonly List<string> log = new List<string>();

	public PopupTests()
	{
		TestWorld.Init();
		Host.DestroyAll();
		var root = new GameObject("UI Root");
		var layer = new GameObject("GamePopupsContainer");
		layer.transform.SetParent(root.transform);
		// This depth is added to a popup panel's own depth, as ChildClosesWithItsParent checks.
		layer.AddComponent<UIPanel>().depth = 1000;
		var shadow = new GameObject("GamePopupsShadow", typeof(UISprite));
		shadow.transform.SetParent(root.transform);
		manager = new GameObject("PopupManager").AddComponent<PopupManager>();
		manager.popupsLayer = layer;
		manager.popupShadow = shadow;
		// Called only after popupsLayer and popupShadow have been set.
		manager.Initialize();
		ApplicationUtils.Initialize();
	}

	BackClosingPopup Make(string name, PopupPriority priority = PopupPriority.Normal)
	{
		var popup = new GameObject(name).AddComponent<BackClosingPopup>();
		popup.priority = priority;
		popup.onQueued += p => log.Add(p.name + " queued");
		popup.onShowed += p => log.Add(p.name + " showed");
		popup.onHiden += p => log.Add(p.name + " hiden");
		popup.onClosed += p => log.Add(p.name + " closed");
		return popup;
	}

	bool RunUntilShowed(Popup popup)
	{
		return Host.RunUntil(() => popup.popupState == PopupState.Showed && manager.CurrentPopup == popup, 5f);
	}

	[Fact]
	public void CriticalPopupHidesNormalOneUntilTheBackButtonClosesIt()
	{
		int listChanges = 0;
		manager.onPopupsListChange += () => listChanges++;
		var normal = Make("normal");
		var critical = Make("critical", PopupPriority.Critical);
		normal.Show(manager);
		Assert.True(RunUntilShowed(normal));
		critical.Show(manager);
		Assert.True(RunUntilShowed(critical));
		// The critical popup takes over, and the normal one is put back in the queue, hidden but
		// not closed.
		Assert.Equal(PopupState.Queued, normal.popupState);

		Host.PressKey(KeyCode.Escape);
		Assert.True(RunUntilShowed(normal));
		Assert.True(critical == null);
		// The normal popup is hidden before the critical one shows. It is shown again only after
		// the critical one has been hidden and closed.
		Assert.Equal(new[] { "normal queued", "normal showed", "critical queued", "normal hiden", "critical showed",
			"critical hiden", "critical closed", "normal showed" }, log);
		Assert.Equal(3, listChanges);
	}

	[Fact]
	public void ChildClosesWithItsParent()
	{
		var parent = Make("parent");
		parent.gameObject.AddComponent<UIPanel>().depth = 5;
		parent.Show(manager);
		var child = Make("child");
		child.Show(manager, parent);
		Assert.True(RunUntilShowed(child));
		Assert.Same(parent, child.ParentPopup);
		// Trace: the parent's own depth of 5 plus the layer's 1000 gives 1005.
		Assert.Equal(1005, parent.GetComponent<UIPanel>().depth);

		parent.Close();
		Assert.True(Host.RunUntil(() => !manager.AnyPopupIsShowed && parent == null && child == null, 5f));
		// Both popups are queued before either one shows, and the parent is hidden when the child
		// shows. On closing, the child is hidden and closed before the parent.
		Assert.Equal(new[] { "parent queued", "child queued", "parent showed", "parent hiden", "child showed", "child hiden",
			"child closed", "parent closed" }, log);
	}

	[Fact]
	public void FactoryShowsRegisteredNamesOnly()
	{
		var factory = new GameObject("PopupFactory").AddComponent<PopupFactory>();
		factory.Initialize(manager);
		var prefab = new GameObject("info prefab", typeof(AdjustablePopup));
		factory.Register("info", prefab);

		var popup = factory.Show("info");
		// Show places a new instance, not the registered prefab itself.
		Assert.NotSame(prefab, popup.gameObject);
		Assert.True(RunUntilShowed(popup));
		Assert.Throws<System.Exception>(() => factory.Show("unknown"));
		factory.Unregister("info");
		// After Unregister, Create throws, just as Show does for a name that was never registered.
		Assert.Throws<System.Exception>(() => factory.Create("info"));
	}

	[Fact]
	public void MoveInOutPopupSlidesInFromBelowToItsPlace()
	{
		var popup = Make("sliding");
		popup.customTweenProviderClassName = "MoveInOutPopupTween";
		popup.Show(manager);
		Host.RunFrames(2);
		var container = popup.transform.parent;
		// Two frames in, the container is still well below its place, because the move-in starts
		// from below.
		Assert.True(container.localPosition.y < -100f);
		Assert.True(RunUntilShowed(popup));
		Assert.Equal(Vector3.zero, container.localPosition);
		popup.Close();
		Assert.True(Host.RunUntil(() => popup == null, 5f));
		Host.RunFrame();
		// Once the frame in which the popup was destroyed has ended, the move-in has left no
		// UIAnchor behind.
		Assert.Empty(Object.FindObjectsOfType<UIAnchor>());
	}

	[Fact]
	public void DetachingChildOutlivesItsParent()
	{
		var parent = Make("parent");
		parent.Show(manager);
		var detached = Make("detached");
		detached.detach = true;
		detached.Show(manager, parent);
		var child = Make("child");
		child.Show(manager, parent);
		Assert.True(RunUntilShowed(detached));

		parent.Close();
		Assert.True(Host.RunUntil(() => parent == null && child == null, 5f));
		// The detached child becomes the current popup and no longer has a parent.
		Assert.True(RunUntilShowed(detached));
		Assert.Null(detached.ParentPopup);
	}

	[Fact]
	public void CloseAllDuringMoveInStopsItAndAPooledPopupShowsAgain()
	{
		var pool = new GameObject("pool").AddComponent<GameObjectPool>();
		var prefab = new GameObject("pooled", typeof(AdjustablePopup), typeof(PoolElement));
		prefab.SetActive(false);
		var popup = pool.GetInstance(prefab).GetComponent<Popup>();
		popup.Show(manager);
		var container = popup.transform.parent;
		// Host.frameTime / 0.6f is the share of the 0.6 s scale tween that one frame covers, so
		// this waits until the tween is within one frame of its end.
		Assert.True(Host.RunUntil(() => container.GetComponent<TweenScale>() != null
			&& container.GetComponent<TweenScale>().tweenFactor >= 1f - Host.frameTime / 0.6f, 5f));

		manager.CloseAllPopups();
		// CloseAllPopups gave the popup back to the pool, so the next GetInstance returns the same
		// object.
		Assert.Same(popup, pool.GetInstance(prefab).GetComponent<Popup>());
		popup.Show(manager);
		float shownAt = Time.time;
		Assert.True(RunUntilShowed(popup));
		// Shown again from the pool, the popup runs a full 0.6 s move-in instead of carrying on
		// with the stopped one.
		Assert.True(Time.time - shownAt >= 0.6f);
	}

	[Fact]
	public void APopupDestroyedDuringItsMoveInLetsTheNextOnesShow()
	{
		// Destroyed halfway through its move-in, then one shown after it.
		var halfway = Make("halfway");
		halfway.Show(manager);
		Host.RunFor(0.3f);
		Object.Destroy(halfway.gameObject);
		var after = Make("after");
		after.Show(manager);
		Assert.True(RunUntilShowed(after));
		after.Close();
		Assert.True(Host.RunUntil(() => after == null, 5f));

		// Destroyed as its move-in ends, while the next one waits: the manager drops it in the frame its tween finishes,
		// and the next one's move-in is its own (it is shown only once its tween has run).
		var ending = Make("ending");
		ending.Show(manager);
		var next = Make("next");
		next.Show(manager);
		var container = ending.transform.parent;
		// This waits until the tween is within two frames of its end, so the destroy lands in the
		// frame in which the tween finishes.
		Assert.True(Host.RunUntil(() => container.GetComponent<TweenScale>() != null
			&& container.GetComponent<TweenScale>().tweenFactor >= 1f - 2f * Host.frameTime / 0.6f, 5f));
		Object.Destroy(ending.gameObject);
		Host.RunFrames(3);
		// Three frames after the destroy, next is still moving in and has not jumped to Showed.
		Assert.Equal(PopupState.Showing, next.popupState);
		Assert.True(RunUntilShowed(next));
	}
}
