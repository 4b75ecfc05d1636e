/*
 * Checkpoints that DungeonSwapRules.Run reports, in the order reached.
 */
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons
{
    public enum DungeonSwapBoundary
    {
        Staged, Validated, Rechecked, Retired, Recorded
    }
}
