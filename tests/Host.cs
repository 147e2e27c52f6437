using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Does the host's part for the tests: the plug-ins are loaded once, through the BepInEx stand-in's
    // loader, from the test's own folder; each test then starts a fresh round.
    internal static class Host
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly List<string> Log = new List<string>();

        static Host()
        {
            ManualLogSource.Logged += (level, source, text) => Log.Add($"{level}:{source}: {text}");
            Paths.ConfigPath = ConfigFolder;
            // The test keys are switched on in the settings, as a tester would before starting.
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, "jalrinia.LastWords.cfg"), "[Testing]\nTest keys = true\n[Old]\nGone = 1\n");
            File.WriteAllText(Path.Combine(ConfigFolder, "Zenvatro.cfg"), "[Testing]\nTest keys = true\n");
            File.WriteAllText(Path.Combine(ConfigFolder, "jalrinia.Shaqible.cfg"), "[General]\nMin value = 10\nMax value = 5\n[Testing]\nTest keys = true\n");
            Prefabs.Register();
            Chainloader.Start(AppContext.BaseDirectory);
        }

        // A fresh scene with the network started as host and the local player in slot 0.
        public static void NewRound()
        {
            Log.Clear();
            // Every test starts from the same random draws, whichever ran before it.
            UnityEngine.Random.InitState(1);
            GameScene.Host();
            Frames.Run(1);
        }

        public static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

        public static void Press(UnityEngine.InputSystem.Key key)
        {
            UnityEngine.InputSystem.Keyboard.Press(key);
            Frames.Run(1);
        }

        public static byte[] Bytes(Action<FastBufferWriter> write)
        {
            using var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, 1 << 20);
            write(writer);
            return writer.ToArray();
        }

        // Sets a setting for the length of one action, then puts it back.
        public static void With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Action run)
        {
            T was = entry.Value;
            entry.Value = value;
            try
            {
                run();
            }
            finally
            {
                entry.Value = was;
            }
        }

        public static void RunSeconds(float seconds) => Frames.Run(Mathf.RoundToInt(seconds / Frames.DeltaTime));

        public static string Cfg(string guid) => File.ReadAllText(Path.Combine(ConfigFolder, guid + ".cfg"));

        // Starts the example, as the host program, from a copy of its folder changed by `change`; returns
        // what it printed.
        public static string RunExample(Action<string> change, string input)
        {
            string source = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ExampleFolder").Value;
            string folder = Path.Combine(Path.GetTempPath(), "plugin-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            change(folder);
            var start = new ProcessStartInfo("dotnet", Path.Combine(folder, "example.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = folder,
            };
            using Process process = Process.Start(start);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Directory.Delete(folder, true);
            return output;
        }
    }
}
