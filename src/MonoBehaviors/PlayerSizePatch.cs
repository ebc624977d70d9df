/*
 * A Harmony transpiler on CharacterStatModifiers.ConfigureMassAndSize passes each value read from
 * sizeMultiplier through LimitSize. The method therefore works with at least 0.35, while the
 * stored field itself is left unchanged.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace IxraVex.MonoBehaviors;

internal static class PlayerSizePatch
{
    internal const float MinimumMultiplier = 0.35f;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(CharacterStatModifiers), nameof(CharacterStatModifiers.ConfigureMassAndSize)),
            transpiler: new HarmonyMethod(typeof(PlayerSizePatch), nameof(ClampAppliedMultiplier)));
    }

    private static IEnumerable<CodeInstruction> ClampAppliedMultiplier(IEnumerable<CodeInstruction> instructions)
    {
        var multiplier = AccessTools.Field(typeof(CharacterStatModifiers), nameof(CharacterStatModifiers.sizeMultiplier));
        foreach (var instruction in instructions)
        {
            yield return instruction;
            // The call is added right after the load, so it replaces the loaded value on the stack
            // before any use.
            if (instruction.LoadsField(multiplier))
                yield return CodeInstruction.Call(typeof(PlayerSizePatch), nameof(LimitSize));
        }
    }

    /// <summary>
    /// For example, 0.2 becomes 0.35, while 1.5 passes through unchanged.
    /// </summary>
    private static float LimitSize(float multiplier) => Mathf.Max(MinimumMultiplier, multiplier);
}
