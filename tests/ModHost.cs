// Loads the mod once for all tests the way the game does, beside the client mod, with the
// GameServer stand-in on loopback and UNITY_HOST_MAP pointing the mod's hosts at it.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DK_Patches;
using DK_Patches.Helpers;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class ModHost
{
    public static readonly string Root, Data;
    public static readonly int Port;

    static ModHost()
    {
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "About", "About.xml"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
        _ = typeof(RemoteSyncMod).Assembly; // the host reuses the mod assembly this test run already holds
        Data = NewFolder();
        Port = FreePort();
        GameServer.Program.Start(Port, Data);
        Environment.SetEnvironmentVariable("UNITY_HOST_MAP", $"zelora.example=127.0.0.1:{Port},sync.example=127.0.0.1:{Port}");
        foreach (string name in new[] { "VVE_BattleTanks", "VVE_SiegePods", "Electricity" })
            DefDatabase<ResearchProjectDef>.Add(new ResearchProjectDef { defName = name });
        NewConfig();
        Host.LoadMods(Path.Combine(Root, "stubs", "GameClient"), Root);
    }

    public static void Ensure() { }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dk-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string NewConfig() => GenFilePaths.ConfigFolderPath = NewFolder();

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string Url(string path) => $"http://127.0.0.1:{Port}/{path}";

    /// <summary>Writes a ZIP of (entry name, content) pairs into the server's data folder.</summary>
    public static void ServeZip(string path, params (string name, string content)[] entries)
    {
        string file = Path.Combine(Data, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.Delete(file);
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(content);
    }

    /// <summary>A fresh main menu with a fresh config folder; nothing from earlier tests is left open.</summary>
    public static string Menu(bool autoSync = false)
    {
        string config = NewConfig();
        RemoteSyncMod.Settings.enableAutoSync = autoSync;
        Host.ToMainMenu();
        return config;
    }

    /// <summary>A fresh session: no colony id known, the client connected or not, a login file or not.</summary>
    public static void Session(string uid, bool connected)
    {
        typeof(DKSession).GetProperty("ColonyId").SetValue(null, "");
        TCPNetwork.Network.Ip = connected ? "zelora.example" : "";
        TCPNetwork.Network.Port = connected ? "7777" : "";
        string login = Path.Combine(Directory.CreateDirectory(Path.Combine(GenFilePaths.ConfigFolderPath, "DKPatches")).FullName, "LoginData.json");
        if (uid == null) File.Delete(login);
        else File.WriteAllText(login, "{\"UID\":\" " + uid + " \"}");
    }

    /// <summary>A new game in play, its map generated.</summary>
    public static Game Play(bool permadeath = false, params Thing[] things)
    {
        var game = new Game();
        game.Info.permadeathMode = permadeath;
        Host.StartNewGame(game, "Zelora Colony", things);
        Host.Frame();
        return game;
    }

    public static string DkLog() => File.ReadAllText(Path.Combine(GenFilePaths.ConfigFolderPath, "DKPatches", "Logs", "ConfigSync.log"));
    public static void CloseAll() { foreach (Window w in Find.WindowStack.Windows.ToList()) w.Close(); }
    public static bool Logged(string text) => Log.Entries.ToList().Any(l => l.Contains(text));
    public static bool Shown(string text) => Messages.Shown.ToList().Any(l => l.Contains(text));
    public static bool OnScreen(string window, string text) => Host.Screen.Any(d => d.Window == window && d.Text != null && d.Text.Contains(text));
}

/// <summary>Every test class loads the mod first.</summary>
public abstract class ModTest
{
    protected ModTest() => ModHost.Ensure();
}
