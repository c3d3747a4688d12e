/*
 * Provides the shared test harness. A static loader loads the three plug-in assemblies once per
 * process and collects log lines and engine errors into shared lists. A base class starts a fresh
 * world with a local player for each test and stops it afterwards. Because these lists and
 * plug-ins are shared across the process, test parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AllaRio.CompanionTraining;
using AllaRio.ValheimCore;
using Ainzworth.TameRidingOverhaul;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompanionTraining.Tests;

/// <summary>Loads the plug-ins once per run through the stand-in loader, as the game does.</summary>
internal static class Loader
{
    /// <summary>
    /// Collects every BepInEx log message for the whole run; tests see only their own part through
    /// NewLog.
    /// </summary>
    internal static readonly List<string> Log = new();
    internal static readonly List<string> EngineErrors = new();
    /// <summary>
    /// Set before loading begins, so any repeated call to Load returns at once.
    /// </summary>
    private static bool loaded;

    private sealed class Capture : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Data?.ToString() ?? "");
    }

    internal static void Load()
    {
        if (loaded) return;
        loaded = true;
        // A fresh temporary config folder for each run keeps config files left by earlier runs
        // from affecting settings.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "companion-tests-" + Guid.NewGuid().ToString("N"));
        Logger.Listeners.Add(new Capture());
        // Records only error and exception entries, each with its stack trace.
        Application.logMessageReceived += (condition, stack, type) => { if (type == LogType.Exception || type == LogType.Error) EngineErrors.Add(condition + "\n" + stack); };
        Chainloader.LoadPlugins(typeof(CorePlugin).Assembly, typeof(TameRidingPlugin).Assembly, typeof(CompanionTrainingPlugin).Assembly);
    }
}

/// <summary>Each test gets its own world with a local player; it is removed afterwards.</summary>
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// Each test takes two ids, one for the world and one for the player, so ids never repeat
    /// during a run.
    /// </summary>
    private static long nextId = 100;
    protected readonly Player player;
    private readonly int logStart;

    protected WorldTest()
    {
        Loader.Load();
        // Errors from earlier tests are cleared, so Dispose fails only on errors raised during
        // this test.
        Loader.EngineErrors.Clear();
        GameHost.StartWorld(++nextId);
        player = GameHost.SpawnPlayer(++nextId, "Ragnar", Vector3.zero);
        // Recorded after the player spawns, so NewLog leaves out loader and startup lines.
        logStart = Loader.Log.Count;
        Engine.RunFrame();
    }

    public void Dispose()
    {
        // Releases every key a test may hold, so an assertion that fails mid-hold cannot carry
        // into the next test.
        foreach (KeyCode key in new[] { KeyCode.E, KeyCode.LeftControl, KeyCode.LeftShift }) Input.HoldKey(key, false);
        GameHost.StopWorld();
        // Checked after the world stops, so errors raised during shutdown also fail the test.
        Assert.Empty(Loader.EngineErrors);
    }

    protected IEnumerable<string> NewLog => Loader.Log.Skip(logStart);
    protected static string Centre => MessageHud.instance.m_messageText.text;
    protected static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();
    protected static void Frames(float seconds, float step = 0.05f) => Engine.Run(seconds, step);

    protected static Character Creature(string prefab, Vector3 position, bool tamed = true, int level = 3)
    {
        Character character = GameHost.Spawn(prefab, position).GetComponent<Character>();
        character.SetTamed(tamed);
        character.SetLevel(level);
        return character;
    }

    /// <summary>Crouch+Use on a tamed level-3 creature, an optional coat colour, then the name.</summary>
    protected Character Companion(string name = "Fenrir", string prefab = "Wolf", Vector3? position = null, string colour = null)
    {
        Character creature = Creature(prefab, position ?? new Vector3(2f, 0f, 0f));
        // Control is held only around the interaction and released before the colour and name
        // input.
        Input.HoldKey(KeyCode.LeftControl, true);
        player.Interact(creature.gameObject, false, false);
        Input.HoldKey(KeyCode.LeftControl, false);
        if (colour != null) { GUI.Click(colour); Engine.RunFrame(); }
        TextInput.instance.OnEnter(name);
        return creature;
    }
}
