// Stands in for Unity.Services.Core: initialising the services (with the options a profile is set on).
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Tests")]

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class InitializationOptions
    {
        internal string Profile = "default";
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        internal static string Profile { get; private set; }

        public static Task InitializeAsync(InitializationOptions options)
        {
            Profile = (options ?? new InitializationOptions()).Profile;
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        /// For in-process tests: forget this process's sign-in and services state; records go to the folder given (null: the usual one).
        internal static void Reset(string folder)
        {
            Store.DirOverride = folder;
            Store.Now = () => System.DateTime.UtcNow;
            State = ServicesInitializationState.Uninitialized;
            Profile = null;
            Unity.Services.Authentication.AuthenticationService.Reset();
            Unity.Services.Friends.FriendsService.Reset();
        }
    }
}
