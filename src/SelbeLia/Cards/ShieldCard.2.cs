/*
 * Declares an empty ShieldCard class that has no members or behavior.
 */
using IxraVex.Cards;
using IxraVex.MonoBehaviors;
using ModdingUtils.Extensions;
using UnityEngine;
using UnboundLib;
using HarmonyLib;
using UnityEngine.UI;
using UnboundLib.Cards;

namespace SelbeLia.Cards
{
    class ShieldCard
    {
    }
}
