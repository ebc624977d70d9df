/*
 * Stand-in for the card-category mod: one shared CardCategory object per name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CardChoiceSpawnUniqueCardPatch.CustomCategories
{
    public class CustomCardCategories
    {
        public static readonly CustomCardCategories instance = new CustomCardCategories();
        private readonly Dictionary<string, CardCategory> categories = new Dictionary<string, CardCategory>();

        public CardCategory CardCategory(string name)
        {
            if (!categories.TryGetValue(name, out CardCategory category))
                categories[name] = category = new CardCategory { name = name };
            return category;
        }
    }
}
