using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// The controllers and services of the game: achievements, challenges, gifts, lives, the shop, social, metrics, ads.
/// </summary>
public partial class ControllerTests
{
	public ControllerTests() { TestWorld.Init(); }

	[Fact]
	public void RewardedVideoWithNoAdAvailableReportsTheError()
	{
		var customData = new Dictionary<string, object>();
		HeyzapController.Initialize((key, value) => customData[key] = value, key => customData.ContainsKey(key) ? customData[key] : null);
		HeyzapController.SetLimit("lives", 3);
		string result = null;
		HeyzapController.ShowRewardedVideo(() => result = "complete", () => result = "error", () => result = "canceled", false, true, "lives");
		Host.RunFrames(2);
		Assert.Equal("error", result);
		HeyzapController.Cleanup();
	}
}
