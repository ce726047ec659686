/*
 * The start: does the game's part and no more. Loads the mod folder (with the multiplayer client
 * mod beside it) through the stand-in host, opens the main menu and plays frames until no long
 * event is left, then prints the mod's sync log and the last frame's screen record. The game's log
 * is printed line by line as it is written.
 * Usage: Example [config folder]
 */
using System;
using System.IO;
using Verse;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
if (args.Length > 0) GenFilePaths.ConfigFolderPath = Path.GetFullPath(args[0]);

Host.LoadMods(Path.Combine(root, "stubs", "GameClient"), root);
Host.ToMainMenu();
Host.PlayUntilIdle();

string syncLog = Path.Combine(GenFilePaths.ConfigFolderPath, "DKPatches", "Logs", "ConfigSync.log");
Console.WriteLine("== DKPatches log");
Console.Write(File.Exists(syncLog) ? File.ReadAllText(syncLog) : "");
Console.WriteLine("== Screen");
Console.WriteLine(Host.ScreenText());
return 0;
