// The example's start: loads the launcher scene on the engine stand-in's main thread, then reads
// typed commands and prints the screen after each.
using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace LauncherScene
{
    public static class Program
    {
        private const string Usage = "Commands: click <ButtonName>, show, quit";

        public static void Main(string[] args)
        {
            var settings = new LauncherSceneSettings
            {
                RemotePath = Path.Combine(AppContext.BaseDirectory, "SampleBuild"),
                LauncherRootPath = Path.Combine(Environment.CurrentDirectory, "LauncherRoot")
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--auth": settings.AuthUrl = args[i + 1]; break;
                    case "--remote": settings.RemotePath = Path.GetFullPath(args[i + 1]); break;
                    case "--root": settings.LauncherRootPath = Path.GetFullPath(args[i + 1]); break;
                    case "--game": settings.GameExecutablePath = args[i + 1]; break;
                    default: Console.WriteLine("Options: --auth URL --remote DIR --root DIR --game PATH"); return;
                }
            }

            Console.WriteLine($"Sign-in service: {settings.AuthUrl}\nRemote build: {settings.RemotePath}\nLauncher root: {settings.LauncherRootPath}\n{Usage}");
            LauncherScene scene = EngineLoop.Run(() => LauncherScene.Load(settings));
            Thread.Sleep(300);
            Console.Write(EngineLoop.Run(scene.Render));

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && words[0] == "click")
                {
                    if (!EngineLoop.Run(() => scene.Click(words[1])))
                    {
                        Console.WriteLine($"No shown, interactable button named {words[1]}");
                    }

                    // Lets quick work (a sign-in step, a small install) land before the screen is printed.
                    Thread.Sleep(300);
                }
                else if (line.Trim() != "show")
                {
                    Console.WriteLine(Usage);
                    continue;
                }

                Console.Write(EngineLoop.Run(scene.Render));
            }
        }
    }
}
