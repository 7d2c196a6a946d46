using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Issue 11's jobs: online parties through the services stand-ins (sign-in, Relay join codes, public
/// lobbies, friends). Flags the game has (-publichost, -publicjointest) run the built host; menu buttons and the
/// friends screen are clicked and called in this process (<see cref="Game"/>).</summary>
public static class OnlineJobTests
{
    /// This process as one player of the game, the services' records in a folder shared with its child runs.
    public abstract class Game : IDisposable
    {
        protected readonly string Svc = GameRun.NewDir("svc");
        protected readonly List<string> Log = new List<string>();
        readonly string home = GameRun.NewDir("inproc");
        readonly string oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        protected Game()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            PlayerLoop.Reset();
            UnityServices.Reset(null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldHome);
        }

        void OnLog(string message, string stack, LogType type) { lock (Log) Log.Add(type + " " + message); }

        /// The start up to the main menu, signed out, as the given profile (what -profile sets), typing the given name.
        protected void Boot(string profile, string name = "Wizard", string svc = null)
        {
            PlayerLoop.Reset();
            UnityServices.Reset(svc ?? Svc);
            foreach (var (field, value) in new[] { ("signInTask", (object)null), ("authProfile", profile) })
                typeof(Lobby).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            Lobby.JoinCode = null;
            PlayerLoop.Boot(typeof(Lobby).Assembly);
            PlayerLoop.Step(5);
            Lobby.I.NameInput = name;
        }

        protected static string[] Labels() => MenuButtons.Labels();
        protected static void Click(string label) => MenuButtons.Click(label);

        protected string Logged { get { lock (Log) return string.Join("\n", Log); } }

        /// Steps frames (a little real time each, for the network) until the condition holds; false if it never did.
        protected static bool StepUntil(Func<bool> done, double seconds = 20)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(5))
            {
                if (done()) return true;
                PlayerLoop.Step();
            }
            return done();
        }

        protected static string Sign => GameObject.Find("PartySign").GetComponent<TextMesh>().text;
        protected static int Players => Combatant.All.Count(c => c.isPlayer && c.IsSpawned);

        /// The public listing as this process's signed-in player finds it.
        protected static List<Unity.Services.Lobbies.Models.Lobby> Listing() => LobbyService.Instance.QueryLobbiesAsync().Result.Results;

        /// Signs this process in as a profile of its own, out of the game, as a wizard who only looks at the services.
        protected void SignInAside(string profile)
        {
            UnityServices.Reset(Svc);
            UnityServices.InitializeAsync(new InitializationOptions().SetProfile(profile)).Wait();
            AuthenticationService.Instance.SignInAnonymouslyAsync().Wait();
        }
    }

    /// Jobs that host on port 7777 or connect to a host there.
    [Collection("port7777")]
    public class OnPort : Game
    {
        /// Waits while a run outside this suite (or a host of the last test still closing) holds the port.
        public OnPort()
        {
            for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; Thread.Sleep(200))
                try { var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, Lobby.Port); l.Start(); l.Stop(); return; }
                catch (System.Net.Sockets.SocketException) { }
        }

        // Job 1: CREATE PARTY signs in, takes an allocation, shows its join code (sign, COPY CODE) and hosts, unlisted.
        [Fact]
        public void CreatePartyHostsWithAJoinCodeShownOnTheSign()
        {
            Boot("creator", "Merlin");
            Click("CREATE PARTY");
            Assert.True(AuthenticationService.Instance.IsSignedIn);
            Assert.Matches("^[A-Z0-9]{6}$", Lobby.JoinCode);
            Assert.True(NetworkManager.Singleton.IsHost);
            Assert.True(StepUntil(() => Players == 1 && Labels().Contains("COPY CODE")), Logged);
            Assert.StartsWith("PARTY CODE:  " + Lobby.JoinCode + "\n1 / 8", Sign);
            Assert.False(OnlineServices.I.HasPublicLobby);          // not listed
        }

        // Job 1, the joiner: a second process hosts (-publichost), this one types its code and clicks JOIN WITH CODE.
        [Fact]
        public void JoinWithCodeReachesTheHostAndBothSeeTwoPlayers()
        {
            using var host = new GameRun("-publichost -profile host -name Hosty -autotest", null, Svc);
            string code = null;
            SignInAside("friend");                                   // who hears the code from the host
            Assert.True(StepUntil(() => (code = Listing().FirstOrDefault()?.Data["code"].Value) != null, 30), host.Log);
            Boot("joiner", "Joiny");
            Click("JOIN PARTY");
            MenuButtons.ClickGui("");                                // the empty code field takes the keyboard
            MenuButtons.Type(code.ToLowerInvariant());
            Click("JOIN WITH CODE");
            Assert.True(code == Lobby.JoinCode, Lobby.I.Status);
            Assert.True(StepUntil(() => Players == 2 && Sign.StartsWith("PARTY CODE:  " + code + "\n2 / 8")), host.Log + Sign);
            Assert.NotNull(host.WaitFor("^AUTOTEST host sees Joiny hp=", 30));
            Assert.NotNull(host.WaitFor("^AUTOTEST host sees Hosty hp=", 1));
        }

        // Job 3: -publichost lists its party, -publicjointest finds and joins it.
        [Fact]
        public void PublicHostIsFoundAndJoinedBySecondProcess()
        {
            using var host = new GameRun("-publichost -profile host -name Hosty", null, Svc);
            using var joiner = new GameRun("-publicjointest -profile joiner", null, Svc);
            Assert.NotNull(joiner.WaitFor("^AUTOTEST public lobbies 1 first Hosty's party$", 60));
            Assert.True(joiner.WaitFor(@"^AUTOTEST public joined connected=True players=\d+$", 60) != null, joiner.Log);
        }

        // Job 3, rules: the listing carries code, host and live player count, heartbeats keep it, leaving and quitting end it.
        [Fact]
        public void PublicListingIsKeptByHeartbeatAndGoneAfterLeavingOrQuitting()
        {
            var now = DateTime.UtcNow;
            Boot("lister", "Lister");
            Store.Now = () => now;
            Click("PUBLIC LOBBIES");
            Click("CREATE PUBLIC");
            Assert.True(StepUntil(() => Players == 1 && Listing().SingleOrDefault()?.Data.ContainsKey("players") == true), Logged);
            var l = Listing().Single();
            Assert.Equal(("Lister's party", Lobby.JoinCode, "Lister", "1"),
                (l.Name, l.Data["code"].Value, l.Data["host"].Value, l.Data["players"].Value));
            Assert.StartsWith("PUBLIC PARTY:  " + Lobby.JoinCode, Sign);
            now = now.AddSeconds(25);
            PlayerLoop.Step(16 * 60);                                // the heartbeat after 15 s
            now = now.AddSeconds(25);
            Assert.Single(Listing());                                // 50 s after creation, 25 s after the heartbeat
            Click("END PARTY");
            Assert.Empty(Listing());

            Assert.True(StepUntil(() => Labels().Contains("PUBLIC LOBBIES")), Logged);
            Click("PUBLIC LOBBIES");
            Click("CREATE PUBLIC");
            Assert.Single(Listing());
            Lobby.I.QuitSoon();                                      // the window closed: the player quits a second later
            PlayerLoop.Step(90);
            Assert.True(PlayerLoop.quitRequested);
            Assert.Empty(Listing());
        }

        // Job 4: friends by name#tag; a request is accepted, then both list each other online with the party's code;
        // a request can be cancelled or declined, a friend removed; an unknown name is answered.
        [Fact]
        public void FriendsRequestAcceptSeePresenceAndPartyCodeDeclineCancelRemove()
        {
            Boot("bob", "Bob");
            Click("FRIENDS");
            var o = OnlineServices.I;
            string bob = o.MyFriendName;
            Assert.Matches(@"^Bob#\d{4}$", bob);

            Boot("alice", "Alice");
            Click("FRIENDS");
            o = OnlineServices.I;
            string alice = o.MyFriendName;
            o.AddFriend("Nobody#0000");
            Assert.Equal("Could not add Nobody#0000: No wizard with that name.", o.FriendStatus);
            o.AddFriend(bob.ToLowerInvariant());
            Assert.Equal((bob, true), (o.Friends.Single().name, o.Friends.Single().outgoing));
            o.Decline(o.Friends.Single().id, true);                  // cancelled
            Assert.Empty(o.Friends);
            o.AddFriend(bob);

            Boot("bob", "Bob");
            Click("FRIENDS");
            o = OnlineServices.I;
            var request = o.Friends.Single();
            Assert.Equal((alice, true), (request.name, request.incoming));
            o.Decline(request.id, false);                            // declined
            Assert.Empty(o.Friends);
            o.AddFriend(alice);                                      // Bob asks in turn ...

            Boot("alice", "Alice");
            Click("FRIENDS");
            o = OnlineServices.I;
            o.Accept(o.Friends.Single().id);                          // ... and Alice accepts
            Assert.Equal(("New friend!", bob, "In the menu"), (o.FriendStatus, o.Friends.Single().name, o.Friends.Single().status));
            Click("BACK");
            Click("CREATE PARTY");
            string code = Lobby.JoinCode;
            Assert.True(StepUntil(() => PartyManager.InLobby && Players == 1), Logged);
            PlayerLoop.Step(6 * 60);                                  // the presence follows within 5 s

            Boot("bob", "Bob");
            Click("FRIENDS");
            o = OnlineServices.I;
            var friend = o.Friends.Single();
            Assert.Equal((alice, true, "In a party lobby", code), (friend.name, friend.online, friend.status, friend.code));
            o.Remove(friend.id);
            Assert.Empty(o.Friends);

            Boot("alice", "Alice");
            Click("FRIENDS");
            Assert.Empty(OnlineServices.I.Friends);
        }
    }

    /// Jobs that fail before any network play, in this process.
    [Collection("engine")]
    public class InProcess : Game
    {
        // Job 2: a blank code typed in JOIN PARTY's field is turned away before any sign-in; an unknown one after Relay's lookup.
        [Fact]
        public void JoinWithEmptyOrUnknownCodeSaysWhy()
        {
            Boot("joiner");
            Click("JOIN PARTY");
            MenuButtons.ClickGui("");                                // the empty code field takes the keyboard
            MenuButtons.Type("  ");
            Click("JOIN WITH CODE");
            Assert.Equal("Type the join code first.", Lobby.I.Status);
            Assert.Equal(ServicesInitializationState.Uninitialized, UnityServices.State);
            MenuButtons.ClickGui("  ");
            MenuButtons.Type("zzzzzz");                              // "  ZZZZZZ": the code field's 8 characters
            Click("JOIN WITH CODE");
            Assert.Equal("That join code does not exist (any more).", Lobby.I.Status);
            Assert.True(AuthenticationService.Instance.IsSignedIn);
            Assert.Null(Lobby.JoinCode);
            Assert.False(Lobby.I.Connected);
        }

        // Job 5: a service that fails (its records unreachable) shows Lobby.OnlineError's text, and the menu works again.
        [Fact]
        public void FailingServiceShowsTheErrorAndTheMenuWorksAgain()
        {
            string notAFolder = Path.Combine(Svc, "file");
            File.WriteAllText(notAFolder, "");
            Boot("failing", svc: notAFolder);
            Click("CREATE PARTY");
            Assert.StartsWith("Online error: ", Lobby.I.Status);
            Assert.False(Lobby.I.Busy);
            Assert.Null(Lobby.JoinCode);
            Assert.False(Lobby.I.Connected);
            Click("JOIN PARTY");
            Assert.Equal(new[] { "JOIN WITH CODE", "JOIN BY IP", "HOST LAN PARTY", "BACK" }, Labels());
        }
    }
}
