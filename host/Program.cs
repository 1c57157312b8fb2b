// The start (does Unity's part): `dotnet run --project host -- <Scene> <seconds>` boots the game in the
// engine stand-in, loads the scene (default MainScene) and runs that many simulated seconds (default 60),
// printing the log as it comes and what the screen shows every 5 simulated seconds and at the end.
// `--bots` also turns on the bots fill, as a started custom match does.
using System;
using System.Globalization;

public static class Program
{
    public const float ReportEverySeconds = 5f;

    public static int Main(string[] argv)
    {
        // --bots: after the start, make the call CustomMatchBootstrap makes in a started match
        // (ArenaBotManager.EnsureExists().SetFillEnabled(true)), so bots fill both teams.
        bool bots = Array.IndexOf(argv, "--bots") >= 0;
        string[] args = Array.FindAll(argv, a => !a.StartsWith("--", StringComparison.Ordinal));
        string scene = args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]) ? args[0] : Scenes.MainScene;
        float seconds = 60f;
        if (args.Length > 1 && (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 0f))
        {
            Console.Error.WriteLine("usage: host [Scene] [seconds]   (seconds: a number >= 0, got '" + args[1] + "')");
            return 2;
        }

        Console.WriteLine("[host] starting " + scene + " for " + seconds.ToString(CultureInfo.InvariantCulture) + " simulated seconds");
        foreach (System.Reflection.MethodInfo m in UnityEngine.EngineLoop.Initializers)
        {
            var attribute = (UnityEngine.RuntimeInitializeOnLoadMethodAttribute)Attribute.GetCustomAttribute(m, typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute));
            Console.WriteLine("[host] runtime initializer (" + attribute.loadType + "): " + m.DeclaringType.Name + "." + m.Name);
        }
        try
        {
            GameHost.Boot(scene);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine("[host] " + e.Message);
            return 2;
        }
        if (bots)
        {
            Console.WriteLine("[host] bots fill enabled");
            Unity.FPS.Gameplay.ArenaBotManager.EnsureExists().SetFillEnabled(true);
        }
        GameHost.Run(seconds, ReportEverySeconds);
        GameHost.Quit();
        Console.WriteLine("[host] done at t=" + GameHost.Elapsed.ToString("0.00", CultureInfo.InvariantCulture) + "s");
        return 0;
    }
}
