using System;
using System.Collections.Generic;
using Garravel;
using UnityEngine;
using Xunit;

public class ActionTests
{
	public ActionTests()
	{
		TestWorld.Init();
		_ = ActionManager.instance;
	}

	/// <summary>A sprite widget for the visual actions; its alpha is the color's.</summary>
	class Sprite : MonoBehaviour, ISprite
	{
		public Color color { get; set; } = Color.white;
		public int height { get; set; }
		public string spriteName { get; set; }
		public float alpha { get { return color.a; } set { color = new Color(color.r, color.g, color.b, value); } }
		public int depth { get; set; }
		public void SetSprite(string name, bool resetSize) { spriteName = name; }
		public void MakePixelPerfect() { }
		public void MarkAsChanged() { }
	}

	[Fact]
	public void MoveLocalByMovesOverItsDurationThenGoesBackToItsPool()
	{
		var go = new GameObject("mover");
		var move = MoveLocalBy.Give(new Vector3(0, 4, 0), 1f).Start(go);
		ulong token = move.token;
		Host.RunFor(0.5f);
		Assert.Equal(2f, go.transform.localPosition.y, 4);
		Host.RunFor(0.5f);
		Assert.Equal(4f, go.transform.localPosition.y, 4);
		Host.RunFrames(2);
		Assert.False(move.active);
		Assert.NotEqual(token, move.token);
	}

	[Fact]
	public void CubicBezierMovePassesTheCurveMiddleAtHalfTime()
	{
		var go = new GameObject("bezier");
		BezierLocalMoveCubic.Give(Vector3.zero, Vector3.up, new Vector3(1, 1, 0), Vector3.right, 1f).Start(go);
		Host.RunFor(0.5f);
		Assert.Equal(0.5f, go.transform.localPosition.x, 4);
		Assert.Equal(0.75f, go.transform.localPosition.y, 4);
	}

	[Fact]
	public void SplineMoveSharesTimeBySegmentLengthAndFacesTheWay()
	{
		var spline = new BezierSplineCubic();
		spline.spline.Add(new BezierDataCubic { start = Vector3.zero, controlPoint1 = new Vector3(0.25f, 0, 0), controlPoint2 = new Vector3(0.75f, 0, 0), end = Vector3.right });
		spline.spline.Add(new BezierDataCubic { start = Vector3.right, controlPoint1 = new Vector3(1, 1, 0), controlPoint2 = new Vector3(1, 2, 0), end = new Vector3(1, 3, 0) });
		MathUtils.FastUpdateBezierSplineLength(spline, 10);
		Assert.Equal(4f, spline.length, 3);
		var go = new GameObject("fish");
		BezierSplineLocalMoveCubic.Give(spline, 1f, true).Start(go);
		Host.RunFor(0.125f);
		Assert.Equal(0.5f, go.transform.localPosition.x, 3);
		Assert.Equal(270f, go.transform.localEulerAngles.z, 2);
		Host.RunFor(0.5f);
		Assert.Equal(1.5f, go.transform.localPosition.y, 3);
		Assert.Equal(0f, Mathf.DeltaAngle(0f, go.transform.localEulerAngles.z), 2);
	}

	[Fact]
	public void FadeUISpriteToFadesTheAlpha()
	{
		var go = new GameObject("sprite");
		var sprite = go.AddComponent<Sprite>();
		FadeUISpriteTo.Give(0f, 1f).Start(go);
		Host.RunFor(0.5f);
		Assert.Equal(0.5f, sprite.alpha, 4);
	}

	[Fact]
	public void PooledColorActionTintsItsNewTargetOnly()
	{
		var spriteGo = new GameObject("sprite");
		var sprite = spriteGo.AddComponent<Sprite>();
		var tint = ColornGUIObject.Give(Color.red, 0.1f);
		tint.Start(spriteGo);
		Host.RunFor(0.25f);
		var lightGo = new GameObject("light");
		var light = lightGo.AddComponent<Light>();
		Assert.Same(tint, ColornGUIObject.Give(Color.blue, 0.1f).Start(lightGo));
		Host.RunFor(0.25f);
		Assert.Equal(Color.blue, light.color);
		Assert.Equal(Color.red, sprite.color);
	}

	[Fact]
	public void EveryEaseEndsWhereItsCurveEnds()
	{
		var movers = new Dictionary<EaseEnum, GameObject>();
		foreach (EaseEnum ease in Enum.GetValues(typeof(EaseEnum)))
		{
			movers[ease] = new GameObject(ease.ToString());
			ActionEase.GetEase(MoveLocalTo.Give(Vector3.right, 0.5f), ease).Start(movers[ease]);
		}
		var scaled = new GameObject("scaled");
		EaseExponentialOut.Give(MoveLocalTo.Give(Vector3.right, 1f), 0.5f).Start(scaled);
		Host.RunFor(0.0625f);
		// A bounce in hops off its start: it never goes back below it.
		Assert.True(movers[EaseEnum.BounceIn].transform.localPosition.x > 0f);
		Host.RunFor(0.4375f);
		// Half the exponential curve 1 - 2^-5 plus half the linear 0.5.
		Assert.Equal(0.734375f, scaled.transform.localPosition.x, 4);
		foreach (var pair in movers)
		{
			bool falls = pair.Key == EaseEnum.Sine10Concave || pair.Key == EaseEnum.Sine10Convex;
			Assert.Equal(falls ? 0f : 1f, pair.Value.transform.localPosition.x, 4);
		}
	}

	[Fact]
	public void SequenceRunsItsActionsOneAfterAnother()
	{
		var go = new GameObject("sequence");
		Sequence.Give(MoveBy.Give(Vector3.right, 1f), MoveBy.Give(Vector3.up, 1f)).Start(go);
		Host.RunFor(1.5f);
		Assert.Equal(new Vector3(1f, 0.5f, 0f), go.transform.position);
	}

	[Fact]
	public void RepeatCarriesLeftoverTimeIntoTheNextRun()
	{
		var go = new GameObject("repeat");
		Repeat.Give(MoveLocalBy.Give(Vector3.right, 0.1f), 3).Start(go);
		// 5 frames of 1/32 s: one run of 0.1 s, then 0.05625 s into the second.
		Host.RunFrames(5);
		Assert.Equal(1.5625f, go.transform.localPosition.x, 4);
	}

	[Fact]
	public void SimultaneityCallsAnInstantChildOnce()
	{
		int calls = 0;
		Simultaneity.Give(Call.Give(() => calls++), DelayTime.Give(0.5f)).Start(new GameObject("together"));
		Host.RunFor(1f);
		Assert.Equal(1, calls);
	}

	[Fact]
	public void AbortFiresOnAbortOnceAndAbortTargetStopsTheObject()
	{
		var go = new GameObject("aborted");
		int holderAborts = 0, targetAborts = 0;
		var holders = new List<ActionHolder>();
		var move = holders.StartAction(MoveLocalBy.Give(Vector3.up, 1f).SetOnAbort(() => holderAborts++), go);
		RotateBy.Give(new Vector3(0, 0, 90), 1f).SetOnAbort(() => targetAborts++).Start(go);
		var scale = ScaleTo.Give(Vector3.one * 2, 1f).Start(go);
		Host.RunFor(0.25f);
		scale.pause = true;
		holders.CancelAllActions();
		move.Abort();
		var position = go.transform.localPosition;
		var scaled = go.transform.localScale;
		Host.RunFor(0.25f);
		Assert.Equal(1, holderAborts);
		Assert.Equal(position, go.transform.localPosition);
		Assert.Equal(scaled, go.transform.localScale);
		ActionManager.AbortTarget(go);
		var angle = go.transform.localEulerAngles.z;
		Host.RunFor(0.25f);
		Assert.Equal(1, targetAborts);
		Assert.Equal(angle, go.transform.localEulerAngles.z);
		Assert.False(scale.active);
	}
}
