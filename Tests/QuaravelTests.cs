using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Quaravel;
using Quaravel.GameEvents;
using Server;
using UnityEngine;
using Xunit;

/// <summary>
/// The Quaravel SDK against the stand-in service, started in-process; GAME_SERVER_URL points the SDK's HTTP at it.
/// </summary>
public class QuaravelTests : IDisposable
{
	readonly StandInServer server = new StandInServer();
	readonly QuaravelService service;
	readonly QuaravelService.User alice;
	/// <summary>
	/// Set by SignIn and read by Dispose. It stays null when a test never signs in.
	/// </summary>
	Connect connect;

	public QuaravelTests()
	{
		TestWorld.Init();
		server.Start(0);
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.Url);
		service = server.Get<QuaravelService>();
		var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(Resources.RootPath, "SoldeNoSettings.json")));
		// The service looks keys up by client ID, as ServerRejectsARequestWithAWrongMac shows by
		// replacing the key stored under connect.ClientId.
		service.ClientKeys[(string)settings["ApplicationIdentifier"]] = (string)settings["ApplicationKey"];
		alice = service.AddUser("alice", "secret", "Alice");
	}

	public void Dispose()
	{
		if (connect != null) connect.Deauthorize();
		System.Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
		server.Stop();
	}

	/// <summary>Starts the SDK as the game does and signs in with a password, the sign-in the SDK lets a caller set.</summary>
	AuthorizationResult SignIn(string password)
	{
		connect = new Connect(HostConfiguration.ProductionHost, Connect.Options.Default);
		// Built with the connection's ClientId, so its requests are made for the same client.
		var passwordSignIn = new PasswordAuthorization(HostConfiguration.ProductionHost, connect.ClientId);
		passwordSignIn.SetCredentials("alice", password);
		connect.AuthorizationService = passwordSignIn;
		// The result is Granted or Denied, and connect.IsAuthorized follows it.
		return Await(connect.Authorize());
	}

	/// <summary>Runs frames (with real time for the HTTP replies) until the result is in.</summary>
	static T Await<T>(Async<T> async)
	{
		bool done = false;
		// Stays at default(T) until the callback runs.
		T result = default(T);
		async.Wait(r => { result = r; done = true; });
		var clock = Stopwatch.StartNew();
		while (!done) {
			// Fails the test if no reply has come after 10 s.
			Assert.True(clock.Elapsed.TotalSeconds < 10, "no answer");
			Thread.Sleep(10);
			Host.RunFrame();
		}
		return result;
	}

	[Fact]
	public void PasswordLoginGivesTheLocalUserTheServerHolds()
	{
		Assert.Equal(AuthorizationResult.Granted, SignIn("secret"));
		Assert.True(connect.IsAuthorized);
		// GetLocalUser and GetUserInfo are both asynchronous, so each one is awaited in turn.
		Assert.Equal("Alice", Await(Await(connect.Users.GetLocalUser()).GetUserInfo()).Nickname);
	}

	[Fact]
	public void WrongPasswordIsDenied()
	{
		Assert.Equal(AuthorizationResult.Denied, SignIn("guess"));
		Assert.False(connect.IsAuthorized);
	}

	[Fact]
	public void SavedTokenIsRestoredOnTheNextStart()
	{
		SignIn("secret");
		var restarted = new Connect(HostConfiguration.ProductionHost, Connect.Options.Default);
		// The new connection is authorized as soon as it is built, with no sign-in, from the token
		// the first connection saved.
		Assert.True(restarted.IsAuthorized);
		Assert.Equal(alice.Id.ToString(), Await(Await(restarted.Users.GetLocalUser()).GetUserInfo()).UserId);
	}

	[Fact]
	public void GroupMembersComeFromTheServer()
	{
		var bob = service.AddUser("bob", "pw", "Bob");
		var group = service.AddGroup("Gem hunters", alice.Id, bob.Id);
		SignIn("secret");
		var members = Await(connect.GetGroup(group.Id.ToString()).GetMembers());
		// The names are sorted, so the test doesn't rely on the order in which the server returns
		// members.
		Assert.Equal(new[] { "Alice", "Bob" }, members.Select(m => m.Nickname).OrderBy(n => n));
	}

	[Fact]
	public void JoinThenLeaveAGroup()
	{
		var group = service.AddGroup("Gem hunters");
		SignIn("secret");
		Assert.Equal(GroupJoinResponse.Success, Await(connect.GetGroup(group.Id.ToString()).Join()));
		// Checked on the service's own group record, not through the SDK.
		Assert.Contains(alice.Id, group.Members);
		Assert.Equal(GroupLeaveResponse.Success, Await(connect.GetGroup(group.Id.ToString()).Leave()));
		Assert.DoesNotContain(alice.Id, group.Members);
	}

	[Fact]
	public void GameEventIsAcceptedAndALongNameRefused()
	{
		var group = service.AddGroup("Gem hunters", alice.Id);
		SignIn("secret");
		var target = new List<string> { group.Id.ToString() };
		Assert.Equal(GameEventResponse.Success, Await(connect.GameEvents.SendGroupEvent("levelWon", target, "{\"level\":12}")));
		Assert.Equal("levelWon", service.Events.Single().Name);
		// A 33-character name answers InvalidName, and the one stored event stays the only one.
		Assert.Equal(GameEventResponse.InvalidName, Await(connect.GameEvents.SendGroupEvent(new string('x', 33), target)));
		Assert.Single(service.Events);
	}

	[Fact]
	public void ServerRejectsARequestWithAWrongMac()
	{
		var group = service.AddGroup("Gem hunters");
		SignIn("secret");
		// Replacing the key the service holds for this client makes the signature of every request
		// the SDK sends fail to match.
		service.ClientKeys[connect.ClientId] = "another key";
		Assert.Equal(GroupJoinResponse.UnexpectedError, Await(connect.GetGroup(group.Id.ToString()).Join()));
		Assert.DoesNotContain(alice.Id, group.Members);
	}

	[Fact]
	public void SignedRequestsWhileTheServiceIsDownAnswerUnexpectedError()
	{
		var group = service.AddGroup("Gem hunters");
		SignIn("secret");
		server.Stop();
		// The second goes without a nonce, which the service can't give either.
		Assert.Equal(GroupJoinResponse.UnexpectedError, Await(connect.GetGroup(group.Id.ToString()).Join()));
		Assert.Equal(GroupJoinResponse.UnexpectedError, Await(connect.GetGroup(group.Id.ToString()).Join()));
	}

	[Fact]
	public void PurchaseIsUnpaidUntilTheStoreConfirmsIt()
	{
		SignIn("secret");
		const string receipt = "{\"orderId\":\"GPA.1234\"}";
		// While it is not confirmed, the receipt answers Failed.
		Assert.Equal(ReceiptVerificationResult.Failed, Await(connect.Payments.ProcessGoogleIAPReceipt(receipt, "signature", "3.0", 0.99f, "EUR", false)));
		service.ConfirmedReceipts.Add("GPA.1234");
		Assert.Equal(ReceiptVerificationResult.Succeeded, Await(connect.Payments.ProcessGoogleIAPReceipt(receipt, "signature", "3.0", 0.99f, "EUR", false)));
		// Once the receipt's orderId has been confirmed, the purchase is recorded against the
		// signed-in user.
		Assert.Equal(new[] { "GPA.1234" }, alice.Purchases);
	}
}
