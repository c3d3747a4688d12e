/*
 * Start-up is checked three ways: the config file lists exactly six keys in order, every class
 * with a HarmonyPatch attribute registers with none failing, and the world keeps advancing after a
 * spawn.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AllaRio.CompanionTraining;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CompanionTraining.Tests;

public sealed class LoadTests : WorldTest
{
    [Fact]
    public void LoadWritesConfigRegistersEveryPatchAndRunsFrames()
    {
        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, CompanionTrainingPlugin.PluginGuid + ".cfg"));
        // Collects the key names from lines of the form "key = value", in file order.
        string[] keys = Regex.Matches(config, @"^(\S.*?) = ", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "Show Companion Pins", "Show Companion Names", "Base regeneration percent per second", "Attack skill XP per damaging hit", "Robustness skill XP per hostile hit", "Mounted jump stamina cost" }, keys);

        // Counts the plugin assembly's types that carry HarmonyPatch, so the logged ok count must
        // match exactly.
        int patchClasses = typeof(CompanionTrainingPlugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
        Assert.Contains($"[PATCH] registration complete: ok={patchClasses}, failed=0.", Loader.Log);

        GameHost.Spawn("Wolf", new Vector3(3f, 0f, 0f));
        float before = Time.time;
        Engine.Run(1f);
        Assert.True(Time.time > before);
    }
}
