// Stands in for Unity.Services.Authentication: anonymous sign-in with a player id kept per profile, and a player name with a #tag.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerName { get; }
        Task SignInAnonymouslyAsync();
        Task<string> UpdatePlayerNameAsync(string playerName);
    }

    public static class AuthenticationExtensions
    {
        /// Profiles tell accounts on one machine apart: up to 30 letters, digits, '-' and '_'.
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            if (string.IsNullOrEmpty(profile) || profile.Length > 30)
                throw new ArgumentException("A profile is 1 to 30 characters long.", nameof(profile));
            foreach (char c in profile)
                if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
                    throw new ArgumentException("A profile holds only letters, digits, '-' and '_'.", nameof(profile));
            options.Profile = profile;
            return options;
        }
    }

    internal class ProfileRecord { public string playerId; }
    internal class PlayerRecord { public string id; public string name; }
    internal class NameRecord { public string playerId; }

    public class AuthenticationService : IAuthenticationService
    {
        static AuthenticationService instance;
        public static IAuthenticationService Instance => instance ??= new AuthenticationService();
        internal static AuthenticationService Current => instance;
        internal static void Reset() { instance = null; }

        internal string PlayerId { get; private set; }
        public bool IsSignedIn => PlayerId != null;
        public string PlayerName { get; private set; }

        /// The profile's player id, made the first time the profile signs in and the same ever after.
        public Task SignInAnonymouslyAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                throw new InvalidOperationException("Unity Services are not initialized: call UnityServices.InitializeAsync first.");
            if (IsSignedIn) throw new InvalidOperationException("The player is already signed in.");
            string profile = UnityServices.Profile;
            var rec = Store.Read<ProfileRecord>("profiles", profile);
            if (rec == null)
            {
                rec = new ProfileRecord { playerId = Store.NewId(28) };
                if (Store.Create("profiles", profile, rec)) Store.Write("players", rec.playerId, new PlayerRecord { id = rec.playerId });
                else rec = Store.Read<ProfileRecord>("profiles", profile);   // another process made it first
            }
            PlayerId = rec.playerId;
            PlayerName = Store.Read<PlayerRecord>("players", PlayerId)?.name;
            return Task.CompletedTask;
        }

        /// Stores the name with a "#" and four digits that no other player has with that name, and returns it.
        public Task<string> UpdatePlayerNameAsync(string playerName)
        {
            if (!IsSignedIn) throw new InvalidOperationException("The player is not signed in.");
            if (string.IsNullOrEmpty(playerName) || playerName.Length > 50 || playerName.Contains('#')
                || playerName.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
                throw new ArgumentException("A player name is 1 to 50 characters, without spaces or '#'.", nameof(playerName));
            string full;
            do full = playerName + "#" + Store.Next(0, 10000).ToString("D4");
            while (!Store.Create("names", NameKey(full), new NameRecord { playerId = PlayerId }));
            var player = Store.Read<PlayerRecord>("players", PlayerId) ?? new PlayerRecord { id = PlayerId };
            if (player.name != null) Store.Delete("names", NameKey(player.name));
            player.name = full;
            Store.Write("players", PlayerId, player);
            PlayerName = full;
            return Task.FromResult(full);
        }

        /// Names are found regardless of case; the key is a hash of the name, safe as a file name.
        internal static string NameKey(string fullName) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullName.ToLowerInvariant())));

        /// The id of the player who holds this full name (name#tag), or null.
        internal static string FindByName(string fullName) => Store.Read<NameRecord>("names", NameKey(fullName))?.playerId;
    }
}
