/*
 * Grants the player up to three cards when the card is added, each drawn through
 * RandomCardReward.Draw and filtered by condition so that only uncommon cards outside
 * FrogMerchant's no-lottery categories qualify. If a draw returns null, the loop stops early and
 * the player receives fewer cards. The card itself cannot be reassigned and carries the
 * CardManipulation category.
 */
using RarityLib.Utils;
using UnboundLib.Cards;
using UnityEngine;
using ModdingUtils.Extensions;
using ModdingUtils.Utils;
using System.Linq;
using CardChoiceSpawnUniqueCardPatch.CustomCategories;

namespace Ixravex.Cards
{
    public class FrogsRiskyDeal : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Setting canBeReassigned to false keeps ModdingUtils from moving this card to another
            // player.
            cardInfo.GetAdditionalData().canBeReassigned = false;
            cardInfo.categories = new CardCategory[] { CustomCardCategories.instance.CardCategory("CardManipulation") };
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // At most three draws are made; a null result ends the loop, so an empty pool of
            // matching cards can yield zero, one or two cards.
            for (var index = 0; index < 3; index++)
            {
                var card = IxraVex.Cards.RandomCardReward.Draw(
                    player, gun, gunAmmo, data, health, gravity, block, characterStats, condition);
                if (card == null)
                    break;
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, card, false, "", 0f, 0f, true);
                // Each granted card is queued for display at the end of the phase.
                ModdingUtils.Utils.CardBarUtils.instance.ShowAtEndOfPhase(player, card);
            }
        }

        public override void OnRemoveCard()
        {
        }
        protected override string GetTitle()
        {
            return "Frogs Risky Deal";
        }
        protected override string GetDescription()
        {
            return "Get <b>three</b> random <color=#00ffffff>Uncommon</color> cards";
        }
        protected override GameObject GetCardArt()
        {
            return null;
        }
        protected override CardInfo.Rarity GetRarity()
        {
            return CardInfo.Rarity.Rare;
        }
        protected override CardInfoStat[] GetStats()
        {
            return null;
        }
        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DefensiveBlue;
        }

        /// <summary>
        /// The signature matches the filter that Draw expects, but only the card argument is
        /// consulted; for example, an Uncommon card in a no-lottery category is rejected.
        /// </summary>
        public bool condition(
            CardInfo card, Player player, Gun gun, GunAmmo gunAmmo,
            CharacterData data, HealthHandler health, Gravity gravity, Block block,
            CharacterStatModifiers characterStats)
        {
            return card.rarity == CardInfo.Rarity.Uncommon
                   && !card.categories.Intersect(IxraVex.Cards.FrogMerchant.noLotteryCategories).Any();
        }
        public override string GetModName()
        {
            return "KM";
        }
    }
}
