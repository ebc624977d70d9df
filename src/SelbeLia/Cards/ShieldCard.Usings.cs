/*
 * Declares the other part of the empty ShieldCard class; it adds no members or behavior.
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
    partial class ShieldCard
    {
    }
}
