/*
 * Clears the center-screen message for the no-teleport key about four seconds after it appears.
 * The Character.Message prefix passes every message to Observe, which arms a timer for that key on
 * the local player's center messages and disarms it for any other center message. Update records
 * the first non-empty center text it sees after arming. Once the deadline passes, it blanks the
 * text only if that text is unchanged, so a newer message is not erased.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.CompanionTraining
{
    internal static class TeleportMessageFix
    {
        private static readonly FieldInfo CenterText = AccessTools.Field(typeof(MessageHud), "m_messageText");
        private const string NoTeleportKey = "$msg_noteleport";
        /// <summary>
        /// A negative value means no clear is scheduled.
        /// </summary>
        private static float clearAt = -1f;
        private static bool capturePending;
        private static string capturedText;
        internal static void Observe(Character character, MessageHud.MessageType type, string message)
        {
            if (character != Player.m_localPlayer || type != MessageHud.MessageType.Center) return;
            if (message == NoTeleportKey)
            {
                // Unscaled time keeps the delay independent of time scale; a message at 100 s is
                // cleared on the first Update at or after 104 s.
                clearAt = Time.unscaledTime + 4f;
                capturePending = true;
                capturedText = null;
            }
            else
            {
                clearAt = -1f;
                capturePending = false;
                capturedText = null;
            }
        }

        internal static void Update()
        {
            MessageHud hud = MessageHud.instance;
            object center = hud == null ? null : CenterText?.GetValue(hud);
            if (center == null) return;
            // The HUD field's type is not fixed here, so its public text property is found by
            // reflection on each call.
            PropertyInfo text = center.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            if (text == null || !text.CanRead || !text.CanWrite) return;
            string current = text.GetValue(center, null) as string;
            if (capturePending && !string.IsNullOrEmpty(current))
            {
                capturePending = false;
                capturedText = current;
            }
            // The capture above runs before this deadline check, so the text is recorded even on
            // calls where the timer has not yet expired.
            if (clearAt < 0f || Time.unscaledTime < clearAt) return;
            clearAt = -1f;
            // An ordinal match ensures that only the exact captured string is cleared.
            if (!string.IsNullOrEmpty(capturedText) && string.Equals(current, capturedText, StringComparison.Ordinal))
            {
                text.SetValue(center, string.Empty, null);
            }
            capturedText = null;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Message), new[] { typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool) })]
    internal static class TeleportBlockedMessagePatch
    {
        private static void Prefix(Character __instance, MessageHud.MessageType type, string msg) => TeleportMessageFix.Observe(__instance, type, msg);
    }
}
