// The host's part, and no more: what BepInEx and Valheim do around BiomeLock. Loads the plugin through the
// Chainloader stand-in, starts a host-and-play world, spawns the local player (named by the first argument),
// then keeps stepping frames and types each line of standard input into the game console.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    public static Player Start(string playerName)
    {
        Paths.SetExecutablePath(Path.Combine(Directory.GetCurrentDirectory(), "valheim.x86_64"));
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BiomeLock.dll")));
        System.Console.WriteLine("[Host] config written to " + Chainloader.PluginInfos["caldebex.BiomeLock"].Instance.Config.ConfigFilePath);

        ZNet.SetServer(true, false, false, "BiomeLock", "", new World("BiomeLock", "seed"));
        WorldGenerator.Initialize(ZNet.World);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>().Load();
        main.AddComponent<ObjectDB>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Game>();
        main.AddComponent<Hud>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Minimap>();
        main.AddComponent<StoreGui>();
        main.AddComponent<global::Console>();
        Terminal.InitTerminal();

        Game.instance.m_playerProfile.m_playerName = playerName;
        return Game.instance.SpawnPlayer(Vector3.zero);
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step(0.02f);
    }

    static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "Viking");
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string? line;
            while ((line = System.Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out var line))
            {
                System.Console.WriteLine("> " + line);
                global::Console.instance.TryRunCommand(line);
            }
            Frames(1);
            Thread.Sleep(20);
        }
        Frames(5);
    }
}
