/*
 * A placeable beacon that lets only its creator open the companion recall UI. Every live beacon
 * sits in Instances from Awake until OnDestroy. Ownership is decided by comparing the piece's
 * creator ID with the player's ID.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AllaRio.CompanionTraining;

/// <summary>Personal, creator-owned recall point.</summary>
internal sealed class CompanionBeacon : MonoBehaviour, Hoverable, Interactable
{
    internal const string PrefabName = "piece_companion_beacon";
    internal static readonly HashSet<CompanionBeacon> Instances = new();
    private Piece piece;

    private void Awake()
    {
        piece = GetComponent<Piece>();
        Instances.Add(this);
    }

    private void OnDestroy() { Instances.Remove(this); }

    /// <summary>
    /// False when either the player or the Piece component is missing.
    /// </summary>
    internal bool IsOwnedBy(Player player) =>
        player && piece && piece.GetCreator() == player.GetPlayerID();

    public string GetHoverName() => "Balise de Compagnon";

    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        var player = Player.m_localPlayer;
        if (IsOwnedBy(player) == false) return "Balise de Compagnon\n<color=grey>Personnelle</color>";
        return "Balise de Compagnon\n[<color=yellow><b>$KEY_Use</b></color>] Rappeler";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Ignores held use, non-player users and anyone but the creator; returning true marks the
        // interaction as handled.
        if (hold || (user is not Player player) || IsOwnedBy(player) == false) return false;
        CompanionBeaconUI.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
