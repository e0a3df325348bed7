// Stand-in for the game: small API pieces (util, config, server, the game's own content), with
// only the members the mod and the stand-in call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.StandIn;

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, params T[] elements) => array.Concat(elements).ToArray();
    }

    public static class ObjectCacheUtil
    {
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> onRequireCreate)
        {
            if (api.ObjectCache.TryGetValue(key, out object value)) return (T)value;
            T created = onRequireCreate();
            api.ObjectCache[key] = created;
            return created;
        }
    }
}

namespace Vintagestory.API.Config
{
    /// <summary>
    /// Translations from the lang/en.json files. Keys are stored with their domain; a key asked
    /// for without one is in the game's domain. Keys with * match as wildcards.
    /// </summary>
    public static class Lang
    {
        static readonly Dictionary<string, string> entries = new Dictionary<string, string>();

        public static void Load(string domain, string file)
        {
            foreach (JProperty entry in JObject.Parse(File.ReadAllText(file)).Properties())
                entries[entry.Name.Contains(':') ? entry.Name : domain + ":" + entry.Name] = entry.Value.ToString();
        }

        public static string Get(string key)
        {
            if (!key.Contains(':')) key = "game:" + key;
            if (entries.TryGetValue(key, out string value)) return value;
            return entries.FirstOrDefault(e => e.Key.Contains('*') && GameHost.WildcardMatch(e.Key, key)).Value ?? key;
        }
    }
}

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI { }
}

namespace Vintagestory.GameContent
{
    /// <summary>A block entity that molten metal can be poured into.</summary>
    public interface ILiquidMetalSink
    {
        bool CanReceive(ItemStack key);
        /// <summary>Takes what fits of the offered units and lowers transferedAmount by that.</summary>
        void ReceiveLiquidMetal(ItemStack key, ref int transferedAmount, float temperature);
    }

    public class MetalProperty
    {
        public MetalPropertyVariant[] Variants;
    }

    public class MetalPropertyVariant
    {
        public AssetLocation Code;
    }

    /// <summary>
    /// A crucible of molten metal. Its stack holds the metal ("output"), the units and the heat;
    /// shift+right-click on a metal sink pours into it.
    /// </summary>
    public class BlockSmeltedContainer : Block
    {
        public static void SetContents(IWorldAccessor world, ItemStack containerStack, ItemStack metal, int units, float temperature)
        {
            containerStack.Attributes["output"] = new ItemstackAttribute(metal);
            containerStack.Attributes.SetInt("units", units);
            containerStack.Collectible.SetTemperature(world, containerStack, temperature);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            IWorldAccessor world = byEntity.World;
            if (blockSel == null || !byEntity.Controls.ShiftKey || !(world.BlockAccessor.GetBlockEntity(blockSel.Position) is ILiquidMetalSink sink)) return;
            handling = EnumHandHandling.PreventDefault;
            ItemStack metal = (slot.Itemstack.Attributes["output"] as ItemstackAttribute)?.value;
            int units = slot.Itemstack.Attributes.GetInt("units");
            if (world.Side != EnumAppSide.Server || metal == null || units <= 0) return;
            if (!sink.CanReceive(metal))
            {
                ((GameSide)world).Log("pour-refused", metal.Collectible.Code.ToString());
                return;
            }
            int left = units;
            sink.ReceiveLiquidMetal(metal, ref left, GetTemperature(world, slot.Itemstack));
            slot.Itemstack.Attributes.SetInt("units", left);
            ((GameSide)world).Log("pour", $"{units - left} units of {metal.Collectible.Code}, {left} left");
        }
    }
}
