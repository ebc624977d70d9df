/*
 * Stand-in for the RarityLib mod: a table of card rarities keyed by the CardInfo.Rarity value,
 * holding the game's three and any a mod asks for by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RarityLib.Utils
{
    public class Rarity
    {
        public string name;
        public Rarity(string name) => this.name = name;
    }

    public static class RarityUtils
    {
        public static Dictionary<int, Rarity> Rarities { get; } = Enum.GetNames(typeof(CardInfo.Rarity))
            .Select((name, i) => (name, i)).ToDictionary(r => r.i, r => new Rarity(r.name));

        /// <summary>The rarity with this name, added after the others when it is new.</summary>
        public static CardInfo.Rarity GetRarity(string name)
        {
            foreach (var pair in Rarities)
                if (string.Equals(pair.Value.name, name, StringComparison.OrdinalIgnoreCase)) return (CardInfo.Rarity)pair.Key;
            int id = Rarities.Keys.Max() + 1;
            Rarities[id] = new Rarity(name);
            return (CardInfo.Rarity)id;
        }
    }
}
