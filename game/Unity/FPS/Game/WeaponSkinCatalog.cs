/* PitchFire weapon material skins. */
using System;
using UnityEngine;

namespace Unity.FPS.Game
{
    public enum WeaponSkinRarity { Common, Rare, Legendary }

    [CreateAssetMenu(menuName = "PitchFire/Weapon Skin Catalog")]
    public class WeaponSkinCatalog : ScriptableObject
    {
        public Skin[] Skins = Array.Empty<Skin>();
        private static WeaponSkinCatalog s_Instance;
        public const string DefaultId = "factory";
        /// <summary>
        /// Loads the WeaponSkinCatalog asset from Resources on first use; a failed load is retried
        /// on the next access.
        /// </summary>
        public static WeaponSkinCatalog Instance => s_Instance != null ? s_Instance : s_Instance = Resources.Load<WeaponSkinCatalog>("WeaponSkinCatalog");
        /// <summary>
        /// Returns the first skin whose Id matches exactly, or null.
        /// </summary>
        public Skin Find(string id) => Array.Find(Skins, s => s.Id == id);
        public static readonly string[] WeaponIds = { "blaster", "shotgun", "launcher" };
        public static int WeaponIndex(string id) => Array.IndexOf(WeaponIds, id);
        /// <summary>
        /// Builds a three-part loadout string with one skin id per weapon, in WeaponIds order.
        /// Missing parts and unknown ids become DefaultId, as does every part when no catalog
        /// loads. Parts past the third are dropped. Example: "x|bogus" with only x in the catalog
        /// gives "x|factory|factory".
        /// </summary>
        public static string NormalizeLoadout(string value)
        {
            string[] parsed = (value ?? "").Split('|');
            var catalog = Instance;
            for (int i = 0; i < 3; i++)
            {
                string id = i < parsed.Length ? parsed[i] : DefaultId;
                if (catalog == null || catalog.Find(id) == null) id = DefaultId;
                value = i == 0 ? id : value + "|" + id;
            }
            return value;
        }

        [Serializable]
        public class Skin
        {
            public string Id; public string Name; public string Description;
            public WeaponSkinRarity Rarity; public int Price; public Material Material;
            public Sprite[] Previews = new Sprite[3]; // blaster, shotgun, launcher
            public string OwnershipKey => "WeaponSkin/" + Id;
        }

        public static Color RarityColor(WeaponSkinRarity rarity) =>
            rarity == WeaponSkinRarity.Legendary ? new Color(1f, .7f, .18f) : rarity == WeaponSkinRarity.Rare ? new Color(.2f, .65f, 1f) : new Color(.63f, .72f, .84f);
    }
}
