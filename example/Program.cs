// The start: the host's part only. It builds a small world, lets the stand-in loader load the core
// replacement and the plug-in, runs frames and plays a player's inputs, printing what results.
using System;
using System.IO;
using AllaRio.CompanionTraining;
using AllaRio.ValheimCore;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Chainloader.LoadPlugins(typeof(CorePlugin).Assembly, typeof(CompanionTrainingPlugin).Assembly);

GameHost.StartWorld(42L, "Midgard");
Player player = GameHost.SpawnPlayer(7L, "Ragnar", Vector3.zero);
GameObject wolf = GameHost.Spawn("Wolf", new Vector3(2f, 0f, 0f));
Character creature = wolf.GetComponent<Character>();
creature.SetTamed(true);
creature.SetLevel(3);
GameHost.Build("piece_workbench", new Vector3(0f, 0f, 8f), player.GetPlayerID());
Engine.Run(1f);

Tameable tame = wolf.GetComponent<Tameable>();
Console.WriteLine("Hover: " + tame.GetHoverText());
Input.HoldKey(KeyCode.LeftControl, true);
player.Interact(wolf, false, false);
Input.HoldKey(KeyCode.LeftControl, false);
Console.WriteLine("Prompt: " + TextInput.instance.m_topic);
GUI.Click("Nuit");
Engine.RunFrame();
TextInput.instance.OnEnter("Fenrir");
Console.WriteLine("Centre message: " + MessageHud.instance.m_messageText.text);
Console.WriteLine("Hover: " + tame.GetHoverText());
player.Interact(wolf, false, false);
Console.WriteLine("Centre message: " + MessageHud.instance.m_messageText.text);
Console.WriteLine("Hover: " + tame.GetHoverText());
Engine.Run(2f);
Console.WriteLine($"Health: {creature.GetHealth():0} / {creature.GetMaxHealth():0}, scale {wolf.transform.localScale}");
GameHost.StopWorld();
