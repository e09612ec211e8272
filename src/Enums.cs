/*
 * Shared enums: vote phases and five card rarities, ordered lowest to highest.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift
{
    public enum Phase { Boon, Curse, Bailout, Moon }
    public enum Rarity { 일반, 고급, 희귀, 서사, 전설 }
}
