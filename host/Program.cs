// The host's part, as the Unity player does it: the game's assembly and the command line go to the player loop.
public static class Program
{
    public static int Main(string[] args)
    {
        return UnityEngine.PlayerLoop.Run(typeof(Lobby).Assembly, args);
    }
}
