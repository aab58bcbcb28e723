/*
 * Computes what sacrificing an item pays back, calling EpicLoot methods found by name. TryQuote
 * chooses between a full refund, available only for equipment with a single-output recipe, and an
 * enchantment-only refund that keeps the item. TryCalculate sums the recipe materials over every
 * quality level, then adds the native enchant cost plus credits for augmented and tempered
 * effects. CalculateEnchantments adds only those last two parts. Both pass their totals to
 * BuildProducts, which checks each prefab and applies the multiplier to produce ItemAmountConfig
 * rows, while RefundCostScope marks, per thread, when a native cost table is being read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace JalleRix.EpicLootSalvageRecycler
{
    /// <summary>Configured full-refund policy, deliberately separate from native disenchant conversion rates.</summary>
    public sealed class RefundSettings
    {
        /// <summary>
        /// Every refunded material count is multiplied by this value; TryCalculate and
        /// BuildProducts throw when it is outside the range.
        /// </summary>
        public int RefundMultiplier = 1;        // 1..10
        /// <summary>
        /// Copies of the augment cost credited per augmented effect; zero turns off augment
        /// credits.
        /// </summary>
        public int RerollCreditsPerMarkedEffect = 1; // 0..100
        /// <summary>
        /// Copies of the temper requirements credited per tempered effect; zero turns off temper
        /// credits.
        /// </summary>
        public int TemperCreditsPerMarkedEffect = 1; // 0..100
    }

    /// <summary>A verified job quote: retainItem=false removes the original; products are refund counts.</summary>
    public sealed class RecyclingQuote
    {
        public bool RetainItem { get; internal set; }
        /// <summary>
        /// Holds a List of ItemAmountConfig built by reflection. It is typed as object because its
        /// element type is loaded from EpicLoot at run time.
        /// </summary>
        public object Products { get; internal set; }
    }

    /// <summary>Distinct in-range augmented and tempered effect counts of a magic item.</summary>
    public struct ModificationSummary
    {
        public int AugmentedEffects;
        public int TemperedEffects;
    }

    /// <summary>Reflective EpicLoot source adapter.</summary>
    public sealed class RefundEngine
    {
        /// <summary>
        /// Matched against the ToString name of the item's type, so an entry that the game's enum
        /// lacks never matches.
        /// </summary>
        static readonly HashSet<string> Equipment = new HashSet<string>{"OneHandedWeapon","TwoHandedWeapon","TwoHandedWeaponLeft","Bow","Bows","Crossbow","Crossbows","Shield","Helmet","Chest","Legs","Shoulder","Utility","Tool","Torch","Trinket"};
        /// <summary>
        /// Reflective handles resolved once in the constructor. Each one is required, so a missing
        /// member fails construction rather than a later quote.
        /// </summary>
        readonly Type dbType, itemType, amountType; readonly MethodInfo allowed,isMagic,isUnidentified,rarity,enchantCost,getMagicItem,temperRequirements; readonly Type helperType;
        /// <summary>
        /// warnings remembers messages already sent through warn, so WarnOnce emits each text once
        /// per engine.
        /// </summary>
        readonly Func<RefundSettings> settingsProvider; readonly Action<string> warn; readonly HashSet<string> warnings=new HashSet<string>();
        public RefundEngine(Assembly epic, Type objectDbType, Type itemDataType, Action<string> warning, Func<RefundSettings> settings=null)
        {
            // Without a provider, each call gets fresh defaults: multiplier 1 and one credit per
            // marked effect.
            dbType=objectDbType; itemType=itemDataType; warn=warning; settingsProvider=settings ?? (()=>new RefundSettings());
            // Passing true makes GetType throw when a type is missing.
            Type api=epic.GetType("EpicLoot.API",true), ext=epic.GetType("EpicLoot.ItemDataExtensions",true), helper=epic.GetType("EpicLoot.Crafting.EnchantCostsHelper",true); helperType=helper;
            amountType=epic.GetType("EpicLoot.Crafting.ItemAmountConfig",true);
            allowed=RequireMethod(api,"SacrificeAllowed",itemType);
            isMagic=RequireMethod(ext,"IsMagic",itemType); isUnidentified=RequireMethod(ext,"IsUnidentified",itemType); rarity=RequireMethod(ext,"GetRarity",itemType); getMagicItem=RequireMethod(ext,"GetMagicItem",itemType);
            // Single throws unless exactly one two-parameter GetEnchantCost exists.
            enchantCost=helper.GetMethods(BindingFlags.Static|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Single(m=>m.Name=="GetEnchantCost"&&m.GetParameters().Length==2);
            temperRequirements=epic.GetType("EpicLoot.TemperMan",true).GetMethods(BindingFlags.Static|BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Single(m=>m.Name=="GetRequirements"&&m.GetParameters().Length==1);
        }
        /// <summary>
        /// Both a listed type and a max stack of 1 are required, so a stackable item of a listed
        /// type is not equipment.
        /// </summary>
        public bool IsEquipment(object item) { if(item==null)return false; object s=Reflect.Get(item,"m_shared"); return Equipment.Contains(Reflect.Get(s,"m_itemType").ToString()) && Convert.ToInt32(Reflect.Get(s,"m_maxStackSize"))==1; }
        /// <summary>
        /// A full refund needs equipment whose recipe yields 1, has no any-one-ingredient rule and
        /// is not upgrade-only. Otherwise the quote keeps the item and pays enchantment credits
        /// only. A full-refund path that produces null products fails the whole quote.
        /// </summary>
        public bool TryQuote(object item, out RecyclingQuote quote) { quote=null; if(item==null || !(bool)allowed.Invoke(null,new[]{item}) || (bool)isUnidentified.Invoke(null,new[]{item})) return false; object db=Reflect.GetStatic(dbType,"instance"); if(db==null) return false; object recipe=RequireMethod(dbType,"GetRecipe",itemType).Invoke(db,new[]{item}); bool full=IsEquipment(item) && recipe!=null && Convert.ToInt32(Reflect.Get(recipe,"m_amount"))==1 && !Convert.ToBoolean(Reflect.Get(recipe,"m_requireOnlyOneIngredient")) && !Convert.ToBoolean(Reflect.Get(recipe,"m_noCraftOnlyUpgrade")); object products; if(full){ if(!TryCalculate(item,out products)||products==null)return false; } else products=CalculateEnchantments(item); quote=new RecyclingQuote{RetainItem=!full,Products=products}; return true; }
        /// <summary>
        /// A non-magic item gets no credits but still passes through BuildProducts, giving an empty
        /// list after the settings check there.
        /// </summary>
        public object CalculateEnchantments(object item) { if(item==null || (bool)isUnidentified.Invoke(null,new[]{item})) throw new InvalidOperationException("Cannot refund unidentified or missing item enchantments"); var totals=new SortedDictionary<string,int>(StringComparer.Ordinal); RefundSettings settings=settingsProvider(); if((bool)isMagic.Invoke(null,new[]{item})){ object tier=rarity.Invoke(null,new[]{item}); IEnumerable ingredients=RefundCostScope.ReadNative(()=>enchantCost.Invoke(null,new object[]{item,tier})) as IEnumerable; if(ingredients==null) throw new InvalidOperationException("Missing native enchant recipe"); foreach(object ingredient in ingredients) AddCredit(totals,ingredient,"Item","Amount",1); AddModificationCredits(item,tier,settings,totals); } return BuildProducts(totals,settings); }
        public bool TryCalculate(object item, out object products)
        {
            products=null;
            // Returns false for non-equipment, unidentified or recipe-less items. It returns true
            // with products still null for a disallowed sacrifice, a missing ObjectDB, an
            // ambiguous recipe or empty totals, and TryQuote treats those null products as no
            // quote.
            if(!IsEquipment(item)) return false; if(!(bool)allowed.Invoke(null,new[]{item})) return true; if((bool)isUnidentified.Invoke(null,new[]{item})) return false;
            object db=Reflect.GetStatic(dbType,"instance"); if(db==null) return true; object recipe=RequireMethod(dbType,"GetRecipe",itemType).Invoke(db,new[]{item}); if(recipe==null) return false;
            string name=Convert.ToString(Reflect.Get(Reflect.Get(item,"m_shared"),"m_name"));
            // WarnOnce keeps repeated checks of the same item from logging this again.
            if(Convert.ToInt32(Reflect.Get(recipe,"m_amount"))!=1 || Convert.ToBoolean(Reflect.Get(recipe,"m_requireOnlyOneIngredient")) || Convert.ToBoolean(Reflect.Get(recipe,"m_noCraftOnlyUpgrade"))){ WarnOnce(name+": ambiguous, batch, or upgrade-only recipe; full-refund sacrifice is blocked."); return true; }
            // Quality must lie between 1 and 100 and every setting must be in range before
            // anything is summed.
            int quality=Convert.ToInt32(Reflect.Get(item,"m_quality")); if(quality<1 || quality>100)throw new InvalidOperationException("Invalid quality for "+name); var settings=settingsProvider(); if(settings==null||settings.RefundMultiplier<1||settings.RefundMultiplier>10||settings.RerollCreditsPerMarkedEffect<0||settings.RerollCreditsPerMarkedEffect>100||settings.TemperCreditsPerMarkedEffect<0||settings.TemperCreditsPerMarkedEffect>100) throw new InvalidOperationException("Refund settings are outside the supported ranges");
            var totals=new SortedDictionary<string,int>(StringComparer.Ordinal);
            // Adds the cost of every quality level up to the item's own. For example, GetAmount
            // giving 10 at level 1 and 5 at level 2 refunds 15 for a quality 2 item. Zero amounts
            // are skipped before the null check, so a null material throws only when it has a
            // non-zero cost.
            foreach(object resource in (IEnumerable)Reflect.Get(recipe,"m_resources")){ if(resource==null) throw new InvalidOperationException("Null recipe requirement for "+name); object material=Reflect.Get(resource,"m_resItem"); for(int q=1;q<=quality;q++){ int amount=Convert.ToInt32(RequireMethod(resource.GetType(),"GetAmount",typeof(int)).Invoke(resource,new object[]{q})); if(amount<0)throw new InvalidOperationException("Negative recipe amount for "+name); if(amount==0)continue; if(material==null)throw new InvalidOperationException("Missing recipe material for "+name); Add(totals,Convert.ToString(Reflect.Get(material,"name")),amount);} }
            if((bool)isMagic.Invoke(null,new[]{item})){
                // The enchant cost for the item's rarity is read inside RefundCostScope, like
                // every native cost read here.
                object tier=rarity.Invoke(null,new[]{item}); IEnumerable costs=RefundCostScope.ReadNative(()=>enchantCost.Invoke(null,new object[]{item,tier})) as IEnumerable; if(costs==null)throw new InvalidOperationException("No enchant recipe for "+name+" at "+tier);
                foreach(object c in costs){int a=Convert.ToInt32(Reflect.Get(c,"Amount")); if(a<0)throw new InvalidOperationException("Negative enchant amount for "+name); Add(totals,Convert.ToString(Reflect.Get(c,"Item")),a);}
                AddModificationCredits(item,tier,settings,totals);
            }
            // Totals are keyed by prefab name in ordinal order, so the output rows come out sorted
            // by name.
            if(totals.Count==0) return true; products=BuildProducts(totals,settings); return true;
        }
        object BuildProducts(IDictionary<string,int> totals, RefundSettings settings)
        {
            // Checked again so that both callers get the same range guard.
            if(settings==null||settings.RefundMultiplier<1||settings.RefundMultiplier>10||settings.RerollCreditsPerMarkedEffect<0||settings.RerollCreditsPerMarkedEffect>100||settings.TemperCreditsPerMarkedEffect<0||settings.TemperCreditsPerMarkedEffect>100) throw new InvalidOperationException("Invalid refund settings");
            object db=Reflect.GetStatic(dbType,"instance"); if(db==null)throw new InvalidOperationException("ObjectDB is not ready"); IList rows=(IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(amountType));
            // The ItemDrop check uses the type that declares ItemData. Each count is multiplied
            // with overflow checking, so 15 at multiplier 2 gives 30.
            foreach(var p in totals){ object prefab=RequireMethod(dbType,"GetItemPrefab",typeof(string)).Invoke(db,new object[]{p.Key}); if(prefab==null)throw new InvalidOperationException("Missing refund prefab "+p.Key); if(itemType.DeclaringType!=null && RequireMethod(prefab.GetType(),"GetComponent",typeof(Type)).Invoke(prefab,new object[]{itemType.DeclaringType})==null)throw new InvalidOperationException("Refund prefab has no ItemDrop: "+p.Key); object row=Activator.CreateInstance(amountType); Reflect.Set(row,"Item",p.Key); Reflect.Set(row,"Amount",checked(p.Value*settings.RefundMultiplier)); rows.Add(row); }
            return rows;
        }
        /// <summary>
        /// Counts distinct in-range indices. With 4 effects, AugmentedEffectIndices {1,1,7} and
        /// AugmentedEffectIndex 2 give 2 augmented effects, and a non-magic item returns zero
        /// counts.
        /// </summary>
        public ModificationSummary GetModificationSummary(object item) { object magic=getMagicItem.Invoke(null,new[]{item}); if(magic==null)return default(ModificationSummary); int count=((IList)Reflect.Get(magic,"Effects")).Count; HashSet<int> augmented=ValidIndices((IEnumerable)Reflect.Get(magic,"AugmentedEffectIndices"),count); int rerolled=Convert.ToInt32(Reflect.Get(magic,"AugmentedEffectIndex")); if(rerolled>=0 && rerolled<count)augmented.Add(rerolled); HashSet<int> tempered=ValidIndices((IEnumerable)Reflect.Get(magic,"TemperedEffectIndices"),count); return new ModificationSummary{AugmentedEffects=augmented.Count,TemperedEffects=tempered.Count}; }
        /// <summary>
        /// Negative and out-of-range indices are dropped and duplicates collapse; a null sequence
        /// gives an empty set.
        /// </summary>
        static HashSet<int> ValidIndices(IEnumerable values,int count) { HashSet<int> result=new HashSet<int>(); if(values!=null) foreach(object value in values){ int index=Convert.ToInt32(value); if(index>=0&&index<count)result.Add(index); } return result; }
        void AddModificationCredits(object item, object tier, RefundSettings settings, IDictionary<string,int> totals)
        {
            ModificationSummary summary=GetModificationSummary(item);
            if(summary.AugmentedEffects>0 && settings.RerollCreditsPerMarkedEffect>0) {
                object config=Reflect.GetStatic(helperType,"Config"); string itemTypeName=Reflect.Get(Reflect.Get(item,"m_shared"),"m_itemType").ToString(); object augment=null;
                // Picks the first AugmentCosts entry whose Rarity matches the tier as an int and
                // whose ItemTypes list is empty or names the item's type.
                foreach(object candidate in (IEnumerable)Reflect.Get(config,"AugmentCosts")) { if(Convert.ToInt32(Reflect.Get(candidate,"Rarity"))!=Convert.ToInt32(tier)) continue; IEnumerable types=Reflect.Get(candidate,"ItemTypes") as IEnumerable; List<string> names=types==null?new List<string>():types.Cast<object>().Select(Convert.ToString).ToList(); if(names.Count==0||names.Contains(itemTypeName)){augment=candidate;break;} }
                if(augment==null) throw new InvalidOperationException("No standard augment recipe for recorded modifications");
                // The base augment cost is credited once per augmented effect, times the
                // per-effect credit.
                foreach(object cost in (IEnumerable)Reflect.Get(augment,"Cost")) AddCredit(totals,cost,"Item","Amount",checked(summary.AugmentedEffects*settings.RerollCreditsPerMarkedEffect));
                // Each augmented effect after the first adds one re-augment step, reusing the last
                // entry once the list runs out. For example, 3 effects and a one-entry list credit
                // that entry twice.
                IList reAugment=Reflect.Get(config,"ReAugmentCosts") as IList; if(reAugment!=null && reAugment.Count>0) for(int i=0;i<summary.AugmentedEffects-1;i++){ object cost=reAugment[Math.Min(i,reAugment.Count-1)]; AddCredit(totals,cost,"Item","Amount",settings.RerollCreditsPerMarkedEffect); }
            }
            if(summary.TemperedEffects>0 && settings.TemperCreditsPerMarkedEffect>0) {
                // Temper requirements use lowercase prefab and amount members and are scaled by
                // tempered effects times the per-effect credit.
                foreach(object cost in (IEnumerable)RefundCostScope.ReadNative(()=>temperRequirements.Invoke(null,new[]{tier}))) AddCredit(totals,cost,"prefab","amount",checked(summary.TemperedEffects*settings.TemperCreditsPerMarkedEffect));
            }
        }
        static void AddCredit(IDictionary<string,int> totals, object cost, string itemField, string amountField, int copies)
        { int amount=Convert.ToInt32(Reflect.Get(cost,amountField)); if(amount<0)throw new InvalidOperationException("Negative modification credit"); Add(totals,Convert.ToString(Reflect.Get(cost,itemField)),checked(amount*copies)); }
        /// <summary>
        /// Zero is ignored before the name is checked, so an empty name with a zero amount passes.
        /// Sums are overflow-checked.
        /// </summary>
        static void Add(IDictionary<string,int> totals,string name,int amount) { if(amount==0)return; if(string.IsNullOrWhiteSpace(name))throw new InvalidOperationException("Empty material prefab name"); int old; totals.TryGetValue(name,out old); totals[name]=checked(old+amount); }
        void WarnOnce(string message) { if(warnings.Add(message)) warn(message); }
        /// <summary>
        /// Matches exact parameter types on static or instance members of any visibility, and
        /// throws MissingMethodException when none fits.
        /// </summary>
        internal static MethodInfo RequireMethod(Type type,string name,params Type[] args){return type.GetMethod(name,BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance,null,args,null)??throw new MissingMethodException(type.FullName,name);}
    }
    internal static class RefundCostScope
    {
        /// <summary>
        /// Per-thread nesting depth, so nested reads keep IsActive true until the outermost read
        /// ends.
        /// </summary>
        [ThreadStatic] static int depth;
        internal static bool IsActive { get { return depth>0; } }
        /// <summary>
        /// The finally block restores the depth even when the read throws.
        /// </summary>
        internal static T ReadNative<T>(Func<T> read) { depth++; try{return read();} finally{depth--;} }
    }
}
