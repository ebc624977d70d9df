/*
 * A rare card that, when added, draws up to three random uncommon cards and gives each one to the
 * player. Each draw goes through RandomCardReward.Draw with the condition method as its filter.
 * That filter accepts only uncommon cards that share no category with
 * FrogMerchant.noLotteryCategories.
 */
using System.Linq;
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;
using System.Runtime.CompilerServices;
using ModdingUtils.Extensions;
using ModdingUtils.Utils;
using HarmonyLib;
using UnboundLib.Extensions;
using UnboundLib.Utils;
using UnityEngine.UI;
using Sonigon;
using SoundImplementation;
using IxraVex.Cards;
using static CardInfo;
using CardChoiceSpawnUniqueCardPatch.CustomCategories;

namespace Ixravex.Cards
{
    public class FrogsRiskyDeal : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            // Turns off reassignment for this card in its additional card data.
            cardInfo.GetAdditionalData().canBeReassigned = false;
			// Assigns a new array, so the card is in the CardManipulation category only and any
			// categories set earlier are replaced.
			cardInfo.categories = new CardCategory[] { CustomCardCategories.instance.CardCategory("CardManipulation") };
		}
		public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
		{

			for (int c = 0; c < 3; c++)
			{
				// A null result means no card passed the filter, so the loop stops early and the
				// player can end up with fewer than three cards.
				CardInfo card = RandomCardReward.Draw(player, gun, gunAmmo, data, health, gravity, block, characterStats, condition);
				if (card == null)
				{
					break;
				}
				ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, card);
				// Each granted card is queued with ShowAtEndOfPhase.
				CardBarUtils.instance.ShowAtEndOfPhase(player, card);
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
        protected override Rarity GetRarity()
        {
            return Rarity.Rare;
        }
        protected override CardInfoStat[] GetStats()
        {
            return null;
        }
        protected override CardThemeColor.CardThemeColorType GetTheme()
        {
            return CardThemeColor.CardThemeColorType.DefensiveBlue;
        }
        public bool condition(CardInfo card, Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Returns true only for uncommon cards whose categories don't overlap
            // FrogMerchant.noLotteryCategories, so a card with an empty category list passes the
            // second test.
            return card.rarity == CardInfo.Rarity.Uncommon && !card.categories.Intersect(FrogMerchant.noLotteryCategories).Any();
        }
        public override string GetModName()
        {
            return "KM";
        }
    }
}
