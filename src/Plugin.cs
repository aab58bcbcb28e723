/*
 * Hooks Epic Loot's sacrifice, enchanting-cost, disenchant and tooltip methods with Harmony so
 * that sacrificing equipment returns the quote built by RefundEngine, while local enchanting
 * spending is rescaled by configured percentages. Awake binds the config, resolves the Epic Loot
 * types by name, builds the engine and patches each target; any failure there unpatches what was
 * already installed and leaves engine null, which makes Active false. Thread-static depth counters
 * record which Epic Loot operation is running, so shared hooks such as ProductsPostfix and
 * FeaturePostfix act only inside a sacrifice, a selection preview, a list build or a disenchant.
 * Each prefix saves the previous depth in Harmony's __state and the matching finalizer restores it
 * even when the original throws. currentUI holds the last sacrifice UI seen, so the tooltip and
 * socket previews appear only while its Sacrifice tab is visible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JalleRix.EpicLootSalvageRecycler
{
    [BepInPlugin(Guid, "EpicLoot-SalvageRecycler", Version)]
    [BepInDependency("sampleauthor.mods.epicloot", "0.15.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "jallerix.epicloot.salvagerecycler";
        public const string Version = "1.4.2";
        /// <summary>
        /// self gives the static hooks a logger through Error; a null engine is what turns Active
        /// off.
        /// </summary>
        static Plugin self; static RefundEngine engine;
        static ConfigEntry<bool> modEnabled, hoverPreview, guaranteedTemper, removeSlotFee;
        static ConfigEntry<int> refundMultiplier, rerollCredits, temperCredits, enchantPercent, augmentPercent, temperPercent, identifyPercent, disenchantPercent, runePercent, materialsPercent, goldPercent, runesPercent, shardsPercent, tokensPercent;
        static ConfigEntry<string> goldPrefabs, runePrefabs, shardPrefabs, tokenPrefabs;
        static Type itemType, elementType;
        static MethodInfo magicItem, reclaimSockets;
        static object currentUI;
        /// <summary>
        /// Targets are recorded before patching so RemoveHooks can undo a partial install; the
        /// Contains check keeps a twice-patched method listed once.
        /// </summary>
        readonly List<MethodInfo> patchedTargets = new List<MethodInfo>();
        Harmony harmony;
        /// <summary>
        /// Each counter is above zero only while the matching Epic Loot method is on this thread's
        /// call stack, and ThreadStatic keeps one thread's operation from switching hooks on for
        /// another.
        /// </summary>
        [ThreadStatic] static int sacrificeDepth, previewDepth, listDepth, disenchantDepth;
        /// <summary>
        /// Set by ProductsPostfix when a real sacrifice produced refund products; FeaturePostfix
        /// then zeroes the Sacrifice feature value for that batch.
        /// </summary>
        [ThreadStatic] static bool refundedInBatch;
        /// <summary>
        /// Carries the depth to restore, the item, and enchantment rows computed before the
        /// original runs, from DisenchantPrefix to its postfix and finalizer.
        /// </summary>
        sealed class DisenchantState { public int Depth; public object Item; public object Rows; }
        /// <summary>
        /// Saving the flag along with the depth lets an outer batch get its own refunded state back
        /// after a nested SacrificeItems call.
        /// </summary>
        struct TransactionState { public int Depth; public bool Refunded; }
        /// <summary>
        /// Holds each warning text already logged, so a hook that fails on every call logs it once.
        /// </summary>
        static readonly HashSet<string> Errors = new HashSet<string>();

        internal static RefundEngine Engine { get { return engine; } }
        /// <summary>
        /// The target is null because GetMagicItem is invoked as a static extension method;
        /// magicItem must already have been resolved by Awake.
        /// </summary>
        internal static object GetMagic(object item) { return magicItem.Invoke(null, new[] { item }); }
        internal static IEnumerable GetSockets(object item) { return Sockets(item); }
        internal static void Report(string message, Exception ex) { Error(message, ex); }
        internal static bool InSacrifice { get { return Active && sacrificeDepth > 0; } }
        void Awake()
        {
            self = this;
            // When the older refund plugin's GUID is loaded, Awake returns before binding config
            // or creating the engine, so Active stays false and no hooks are installed.
            if (Chainloader.PluginInfos.ContainsKey("jallerix.epicloot.sacrificerefund"))
            { Logger.LogError("Remove the old JalleRixSacrificeRefund.dll before installing EpicLoot-SalvageRecycler. Recycler is inactive to avoid conflicting refund hooks."); return; }
            modEnabled = Config.Bind("General", "Enabled", true, "Return crafting, all quality-upgrade and current-rarity enchanting recipe costs from equipment sacrifices.");
            hoverPreview = Config.Bind("General", "Hover preview", true, "Show full refund details in equipment tooltips while the Sacrifice tab is open.");
            refundMultiplier = Config.Bind("Refunds", "Refund multiplier", 1, new ConfigDescription("Multiply material/currency refunds, including modification credits. 1 = full recipe value; 2 or 3 = more generous recycling for short playthroughs. Socket contents are NOT multiplied.", new AcceptableValueRange<int>(1, 10)));
            rerollCredits = Config.Bind("Refunds", "Reroll credits per marked effect", 1, new ConfigDescription("Standard augment-cost credits for EACH recorded augmented effect. 1 credits one attempt; higher values approximate repeated rolls. Epic Loot does not store attempt counts. 0 disables this credit.", new AcceptableValueRange<int>(0, 100)));
            temperCredits = Config.Bind("Refunds", "Temper credits per marked effect", 1, new ConfigDescription("Current temper-cost credits for EACH effect with a surviving successful-temper marker. Failed/unmarked/erased attempts cannot be detected. Higher values are an explicit catch-up credit; 0 disables this credit.", new AcceptableValueRange<int>(0, 100)));
            guaranteedTemper = Config.Bind("Enchanting", "Guaranteed temper success", true, "Valid temper attempts always succeed. Native eligibility and critical success remain. Restart after changing settings.");
            removeSlotFee = Config.Bind("Enchanting", "Remove additional augment fee", true, "Remove the escalating fee for augmenting additional effect slots.");
            enchantPercent = CostSetting("Enchant cost percent", 100, "Initial enchant recipe; recovered on equipment sacrifice.");
            augmentPercent = CostSetting("Augment cost percent", 50, "Reroll materials and currency. Multiplied by each resource group's percentage.");
            temperPercent = CostSetting("Temper cost percent", 0, "Tempering materials and currency.");
            identifyPercent = CostSetting("Identify cost percent", 0, "Identification materials and currency.");
            disenchantPercent = CostSetting("Disenchant cost percent", 0, "Disenchant service fee.");
            runePercent = CostSetting("Rune service cost percent", 0, "Rune extraction and etching service materials. Native source rune consumption remains.");
            // A default ResourceCosts only supplies the default prefab lists for the four named
            // resource groups.
            var res = new ResourceCosts();
            materialsPercent = ResourceSetting("Material cost percent"); goldPercent = ResourceSetting("Gold cost percent"); runesPercent = ResourceSetting("Rune cost percent"); shardsPercent = ResourceSetting("Shard cost percent"); tokensPercent = ResourceSetting("Token cost percent");
            goldPrefabs = Config.Bind("Resources", "Gold prefabs", res.GoldPrefabs, "Comma-separated exact prefab names in the gold group.");
            runePrefabs = Config.Bind("Resources", "Rune prefabs", res.RunePrefabs, "Comma-separated exact prefab names in the rune group. Service ingredients only; source rune consumption remains native.");
            shardPrefabs = Config.Bind("Resources", "Shard prefabs", res.ShardPrefabs, "Comma-separated exact prefab names in the shard group.");
            tokenPrefabs = Config.Bind("Resources", "Token prefabs", res.TokenPrefabs, "Comma-separated exact prefab names in the token group. All unlisted prefabs use the material group. Overlap precedence: gold, rune, shard, token, material.");
            // The Harmony id equals Guid, which RemoveHooks passes to Unpatch so only this
            // plugin's patches are removed.
            harmony = new Harmony(Guid);
            try
            {
                // NeedType throws TypeLoadException for any missing type, sending control to the
                // catch below that unpatches everything.
                Type helper = NeedType("EpicLoot.Crafting.EnchantCostsHelper"), inv = NeedType("ItemDrop+ItemData"), sui = NeedType("EpicLoot_UnityLib.SacrificeUI"), ctl = NeedType("EpicLoot.CraftingV2.EnchantingUIController"), tbl = NeedType("EpicLoot_UnityLib.EnchantingTable"), ext = NeedType("EpicLoot.ItemDataExtensions"), enc = NeedType("EpicLoot_UnityLib.EnchantingFeature");
                itemType = inv;
                elementType = NeedType("EpicLoot_UnityLib.IListElement");
                // CurrentSettings is passed as a delegate, so the engine reads the config values
                // current at each quote rather than those at startup.
                engine = new RefundEngine(helper.Assembly, NeedType("ObjectDB"), inv, m => Logger.LogWarning(m), CurrentSettings);
                magicItem = RefundEngine.RequireMethod(ext, "GetMagicItem", new[] { inv });
                // Single throws when no overload or more than one matches, which also aborts the
                // whole install.
                reclaimSockets = ctl.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Single(m => m.Name == "ReclaimSockets" && m.GetParameters().Length == 1);
                var products = RefundEngine.RequireMethod(helper, "GetSacrificeProducts", new[] { inv });
                var sacrifice = RefundEngine.RequireMethod(sui, "SacrificeItems", Type.EmptyTypes);
                var selection = RefundEngine.RequireMethod(sui, "OnSelectedItemsChanged", Type.EmptyTypes);
                var feature = RefundEngine.RequireMethod(tbl, "GetFeatureCurrentValue", new[] { enc });
                // This one-argument overload receives pairs of item and selected count;
                // PreviewSocketsPostfix reads them as Item1 and Item2.
                var legacyProducts = ctl.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == "GetSacrificeProducts" && m.GetParameters().Length == 1);
                var list = EpicLootCompatibility.SacrificeItems(ctl, NeedType("EpicLoot_UnityLib.InventoryItemListElement"));
                Patch(products, null, "ProductsPostfix");
                // The prefix opens a sacrifice batch and the finalizer closes it, so
                // ProductsPostfix can tell a real sacrifice from a preview.
                Patch(sacrifice, "SacrificePrefix", null, "SacrificeFinalizer");
                Patch(feature, null, "FeaturePostfix");
                Patch(selection, "SelectionPrefix", null, "SelectionFinalizer");
                Patch(legacyProducts, null, "PreviewSocketsPostfix");
                Patch(list, "ListPrefix", null, "ListFinalizer");
                Patch(RefundEngine.RequireMethod(sui, "OnEnable", Type.EmptyTypes), null, "UiEnabledPostfix");
                InstallEnchantingHooks(helper, ctl);
                // DisenchantItem needs all three hooks: rows are captured before it runs, added
                // after it succeeds, and the depth is restored even if it throws.
                Patch(ctl.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == "DisenchantItem"), "DisenchantPrefix", "DisenchantPostfix", "DisenchantFinalizer");
                // The tooltip hook is optional: the first static GetTooltip returning string whose
                // first parameter is the item type, and its absence only logs a warning.
                var tip = inv.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.IsStatic && m.Name == "GetTooltip" && m.ReturnType == typeof(string) && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == inv);
                if (tip != null) Patch(tip, null, "TooltipPostfix");
                else Logger.LogWarning("Hover tooltip hook unavailable; use the normal selected-item returns preview.");
                RecyclerAdapters.Install(harmony, Logger);
                Logger.LogInfo("SalvageRecycler enabled. Craft cost + quality steps + current-rarity enchant cost + configured modification credits. Material multiplier: " + refundMultiplier.Value + ". Double-yield disabled for refund batches.");
                Logger.LogInfo("Local enchanting: guaranteed temper=" + guaranteedTemper.Value + "; cost percentages enchant/augment/temper/identify/disenchant/rune=" + enchantPercent.Value + "/" + augmentPercent.Value + "/" + temperPercent.Value + "/" + identifyPercent.Value + "/" + disenchantPercent.Value + "/" + runePercent.Value + ". No server installation required for this add-on.");
                Logger.LogInfo("Local resource percentages material/gold/rune/shard/token=" + materialsPercent.Value + "/" + goldPercent.Value + "/" + runesPercent.Value + "/" + shardsPercent.Value + "/" + tokensPercent.Value + ".");
            }
            catch (Exception ex)
            { engine = null; Logger.LogError("Could not install refund hooks; normal Epic Loot sacrifice remains active. " + ex); RemoveHooks(); }
        }
        static Type NeedType(string name) { return AccessTools.TypeByName(name) ?? throw new TypeLoadException(name); }
        /// <summary>
        /// A null prefix, postfix or finalizer name becomes a null HarmonyMethod, so Harmony adds
        /// only the hooks that were named.
        /// </summary>
        void Patch(MethodInfo target, string prefix, string postfix, string finalizer = null)
        {
            if (!patchedTargets.Contains(target)) patchedTargets.Add(target);
            harmony.Patch(target, Hook(prefix), Hook(postfix), null, Hook(finalizer));
        }
        void RemoveHooks()
        {
            if (harmony == null) return;
            // Hooks are removed in reverse install order, and each Unpatch is wrapped so one
            // failure does not leave the later targets patched.
            foreach (MethodInfo target in patchedTargets.AsEnumerable().Reverse())
            {
                try { harmony.Unpatch(target, HarmonyPatchType.All, Guid); }
                catch (Exception ex) { Logger.LogError("Could not remove Recycler hooks from " + target + ": " + ex); }
            }
            patchedTargets.Clear();
        }
        /// <summary>
        /// Priority.Last orders these hooks after other patches on the same method, so the
        /// postfixes here see and replace results that other postfixes have already changed.
        /// </summary>
        static HarmonyMethod Hook(string name) { return name == null ? null : new HarmonyMethod(typeof(Plugin).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) { priority = Priority.Last }; }
        /// <summary>
        /// engine is checked first, so modEnabled is never read when Awake returned early without
        /// binding it.
        /// </summary>
        internal static bool Active { get { return engine != null && modEnabled.Value; } }
        /// <summary>
        /// Operation percentages run 0 to 100 and only reduce spending.
        /// </summary>
        ConfigEntry<int> CostSetting(string name, int value, string description) { return Config.Bind("Enchanting", name, value, new ConfigDescription(description + " 0 = free; 100 = native cost before resource-group scaling. Spending only; recycling always uses full native recipe value. Local to this client.", new AcceptableValueRange<int>(0, 100))); }
        /// <summary>
        /// Group percentages default to 100, which leaves costs unchanged.
        /// </summary>
        ConfigEntry<int> ResourceSetting(string name) { return Config.Bind("Resources", name, 100, new ConfigDescription("Local ingredient multiplier for every supported enchanting service: 0 = free; 100 = unchanged. Combined with the operation percentage before rounding up once. Does not scale recycling refunds or socket objects.", new AcceptableValueRange<int>(0, 100))); }
        /// <summary>
        /// A new snapshot is built per call so config edits take effect on the next cost query.
        /// </summary>
        static ResourceCosts CurrentResources() { return new ResourceCosts { Materials = materialsPercent.Value, Gold = goldPercent.Value, Runes = runesPercent.Value, Shards = shardsPercent.Value, Tokens = tokensPercent.Value, GoldPrefabs = goldPrefabs.Value, RunePrefabs = runePrefabs.Value, ShardPrefabs = shardPrefabs.Value, TokenPrefabs = tokenPrefabs.Value }; }
        void InstallEnchantingHooks(Type costs, Type controller)
        {
            // The four cost methods share CostsPostfix, which picks the percentage from the
            // original method's name.
            foreach (string name in new[] { "GetEnchantCost", "GetAugmentCost", "GetIdentifyCosts", "GetRuneCost" })
                Patch(costs.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == name), null, "CostsPostfix");
            // GetReAugmentCost is the escalating fee for augmenting additional slots;
            // SlotFeePostfix replaces its result with null.
            Patch(costs.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == "GetReAugmentCost"), null, "SlotFeePostfix");
            Patch(controller.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == "GetDisenchantCost"), "DisenchantCostPrefix", "DisenchantCostPostfix");
            Patch(NeedType("EpicLoot.TemperMan").GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == "GetRequirements"), null, "TemperCostsPostfix");
            Type t = NeedType("EpicLoot.TemperData");
            // TemperOutcomePostfix reads selectedValues and _tempItem and sets success, so a
            // TemperData without those members aborts the install before temper hooks exist.
            if (t.GetField("selectedValues", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null || t.GetField("_tempItem", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null || t.GetProperty("success", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetSetMethod(true) == null) throw new MissingMemberException("Unsupported Epic Loot TemperData shape");
            Patch(RefundEngine.RequireMethod(t, "CalculateProbability", Type.EmptyTypes), null, "TemperChancePostfix");
            Patch(RefundEngine.RequireMethod(t, "RollOutcome", Type.EmptyTypes), null, "TemperOutcomePostfix");
        }
        /// <summary>
        /// Cost queries made inside RefundCostScope keep their native values, so refunds are priced
        /// at full recipe value. The percentage comes from the method name, for example
        /// GetAugmentCost uses augmentPercent (default 50), and any other name, here GetRuneCost,
        /// uses runePercent.
        /// </summary>
        static void CostsPostfix(MethodBase __originalMethod, ref object __result)
        { if (!Active || RefundCostScope.IsActive) return; int p = __originalMethod.Name == "GetEnchantCost" ? enchantPercent.Value : __originalMethod.Name == "GetAugmentCost" ? augmentPercent.Value : __originalMethod.Name == "GetIdentifyCosts" ? identifyPercent.Value : runePercent.Value; __result = CostPolicy.CopyCosts(__result, "Amount", p, "Item", CurrentResources()); }
        static void SlotFeePostfix(ref object __result) { if (Active && !RefundCostScope.IsActive && removeSlotFee.Value) __result = null; }
        /// <summary>
        /// Temper requirement rows use lowercase amount and prefab members, unlike the enchanting
        /// cost rows.
        /// </summary>
        static void TemperCostsPostfix(ref object __result) { if (Active && !RefundCostScope.IsActive) __result = CostPolicy.CopyCosts(__result, "amount", temperPercent.Value, "prefab", CurrentResources()); }
        /// <summary>
        /// At 0 percent the original is skipped and an empty instance of its declared return type
        /// is returned; otherwise the original runs and DisenchantCostPostfix scales its rows.
        /// </summary>
        static bool DisenchantCostPrefix(MethodBase __originalMethod, ref object __result) { if (!Active || disenchantPercent.Value != 0) return true; __result = Activator.CreateInstance(((MethodInfo)__originalMethod).ReturnType); return false; }
        static void DisenchantCostPostfix(ref object __result)
        {
            // Rows are copied into a new list of the same runtime type, so the list the original
            // returned is not edited in place.
            if (!Active) return; ResourceCosts res = CurrentResources(); var copy = (IList)Activator.CreateInstance(__result.GetType());
            // For each row the prefab name comes from m_dropPrefab or, failing that, from an
            // ObjectDB search; the stack is scaled by the disenchant percentage and the name's
            // group percentage, rows that scale to zero are dropped, and the rest carry a cloned
            // item with the new stack.
            foreach (object row in (IEnumerable)__result)
            { object item = Reflect.Get(row, "Item"), prefab = Reflect.Get(item, "m_dropPrefab"); string name = prefab == null ? FindCostPrefab(item) : Convert.ToString(Reflect.Get(prefab, "name")); int amount = CostPolicy.Scale(Convert.ToInt32(Reflect.Get(item, "m_stack")), disenchantPercent.Value, res.Percent(name)); if (amount == 0) continue; object clone = RefundEngine.RequireMethod(item.GetType(), "Clone", Type.EmptyTypes).Invoke(item, null); Reflect.Set(clone, "m_stack", amount); object copyRow = Activator.CreateInstance(row.GetType()); Reflect.Set(copyRow, "Item", clone); copy.Add(copyRow); }
            __result = copy;
        }
        /// <summary>
        /// __0 is the item being disenchanted. The old depth is saved before Active is checked, so
        /// the finalizer can always restore it. When the engine reports the item can be
        /// disenchanted and it is magic, refund rows are computed for at least one unit before the
        /// magic data is removed.
        /// </summary>
        static bool DisenchantPrefix(ItemDrop.ItemData __0, ref bool __1, ref object __result, out DisenchantState __state)
        {
            __state = new DisenchantState { Depth = disenchantDepth, Item = __0 }; if (!Active) return true; disenchantDepth++;
            // If the rows cannot be computed, the original is skipped with an empty row list and
            // __1 set to false, so the disenchant does not proceed without the refund.
            try { ItemDrop.ItemData item = __0; if (item != null && RecyclerAPI.CanDisenchant(item) && GetMagic(item) != null) __state.Rows = RecyclerAPI.EnchantmentRows(item, Math.Max(1, item.m_stack)); return true; }
            catch (Exception ex) { __result = RecyclerAPI.NewRows(); __1 = false; Error("Disenchant blocked: full enchanting refund unavailable", ex); return false; }
        }
        static void DisenchantPostfix(ref bool __1, object __result, DisenchantState __state)
        {
            // Rows are added only when the item has lost its magic data after the original ran,
            // which shows the disenchant went through.
            if (!Active || __state.Rows == null || GetMagic(__state.Item) != null) return;
            foreach (object row in (IEnumerable)__state.Rows) ((IList)__result).Add(row);
            __1 = false;
        }
        static Exception DisenchantFinalizer(Exception __exception, DisenchantState __state)
        { disenchantDepth = __state.Depth; return __exception; }
        /// <summary>
        /// ItemData is nested in ItemDrop, so itemType.DeclaringType is the component to look for;
        /// a prefab matches when its item data shares the same m_shared reference. The scan is
        /// linear over every ObjectDB item and throws if nothing matches.
        /// </summary>
        static string FindCostPrefab(object item)
        {
            Type db = NeedType("ObjectDB"); object inst = Reflect.GetStatic(db, "instance"), shared = Reflect.Get(item, "m_shared");
            foreach (GameObject prefab in (IEnumerable)Reflect.Get(inst, "m_items")) { object drop = prefab.GetComponent(itemType.DeclaringType); if (drop != null && Reflect.Get(Reflect.Get(drop, "m_itemData"), "m_shared") == shared) return prefab.name; }
            throw new InvalidOperationException("Cannot resolve disenchant cost prefab");
        }
        /// <summary>
        /// A chance of 1 makes every attempt succeed when guaranteed temper is on.
        /// </summary>
        static void TemperChancePostfix(ref float __result) { if (Active && guaranteedTemper.Value) __result = 1f; }
        /// <summary>
        /// After the native roll, success is forced only when a temper selection and its temporary
        /// item both exist.
        /// </summary>
        static void TemperOutcomePostfix(object __instance)
        { if (Active && guaranteedTemper.Value && Reflect.Get(__instance, "selectedValues") != null && Reflect.Get(__instance, "_tempItem") != null) Reflect.Set(__instance, "success", true); }
        static RefundSettings CurrentSettings() { return new RefundSettings { RefundMultiplier = refundMultiplier.Value, RerollCreditsPerMarkedEffect = rerollCredits.Value, TemperCreditsPerMarkedEffect = temperCredits.Value }; }
        /// <summary>
        /// Static state is cleared only if this instance is the one Awake stored, but hooks are
        /// always removed.
        /// </summary>
        void OnDestroy() { if (self == this) { currentUI = null; engine = null; self = null; } RemoveHooks(); }
        static void ProductsPostfix(object[] __args, ref object __result)
        {
            // Outside a sacrifice, a preview or a list build, Epic Loot's own products stand.
            if (!Active || sacrificeDepth == 0 && previewDepth == 0 && listDepth == 0) return;
            object inventory = __args[0];
            // A null result hides the item from sacrifice, either because no quote could be made
            // or because the quote retains the item; only a real sacrifice with products marks the
            // batch as refunded.
            try { RecyclingQuote quote; if (!engine.TryQuote(inventory, out quote) || quote.RetainItem) { __result = null; return; } var products = quote.Products; __result = products; if (sacrificeDepth > 0 && products != null) refundedInBatch = true; }
            catch (Exception ex) { __result = null; Error("Full refund unavailable; equipment hidden from sacrifice", ex); }
        }
        /// <summary>
        /// A fresh batch starts with the flag cleared, so a refund in an earlier batch does not
        /// affect this one.
        /// </summary>
        static void SacrificePrefix(out TransactionState __state)
        { __state = new TransactionState { Depth = sacrificeDepth, Refunded = refundedInBatch }; sacrificeDepth++; refundedInBatch = false; }
        static Exception SacrificeFinalizer(Exception __exception, TransactionState __state) { sacrificeDepth = __state.Depth; refundedInBatch = __state.Refunded; return __exception; }
        /// <summary>
        /// The enum argument is compared by name. The first tuple value is zeroed for Disenchant
        /// during a disenchant, and for Sacrifice once the batch was refunded; the second value is
        /// kept.
        /// </summary>
        static void FeaturePostfix(object[] __args, ref Tuple<float, float> __result)
        { if (Active && disenchantDepth > 0 && __args[0].ToString() == "Disenchant") __result = Tuple.Create(0f, __result.Item2); if (Active && sacrificeDepth > 0 && refundedInBatch && __args[0].ToString() == "Sacrifice") __result = Tuple.Create(0f, __result.Item2); }
        /// <summary>
        /// Every selection change records the UI, but only the Sacrifice mode raises previewDepth.
        /// </summary>
        static void SelectionPrefix(object __instance, out int __state)
        { currentUI = __instance; __state = previewDepth; if (Reflect.Get(__instance, "_sacrificeMode").ToString() == "Sacrifice") previewDepth++; }
        static void UiEnabledPostfix(object __instance) { currentUI = __instance; }
        static Exception SelectionFinalizer(Exception __exception, int __state) { previewDepth = __state; return __exception; }
        /// <summary>
        /// Raises listDepth while the sacrifice list is built, so ProductsPostfix quotes each
        /// listed item.
        /// </summary>
        static void ListPrefix(out int __state) { __state = listDepth; listDepth++; }
        static Exception ListFinalizer(Exception __exception, int __state) { listDepth = __state; return __exception; }
        /// <summary>
        /// The cast to Component makes the null check use Unity's equality, which also treats a
        /// destroyed UI object as null.
        /// </summary>
        static bool SacrificeVisible()
        {
            var c = currentUI as Component;
            return c != null && c.gameObject.activeInHierarchy && Reflect.Get(currentUI, "_sacrificeMode").ToString() == "Sacrifice";
        }
        static void PreviewSocketsPostfix(object[] __args, object __result)
        {
            // Runs only during a selection preview, never during the real sacrifice.
            if (!Active || previewDepth == 0 || sacrificeDepth > 0) return;
            try
            {
                if (!SacrificeVisible()) return;
                var result = (IList)__result;
                foreach (object pair in (IEnumerable)__args[0])
                {
                    object item = Reflect.Get(pair, "Item1");
                    int selected = Convert.ToInt32(Reflect.Get(pair, "Item2"));
                    if (selected <= 0) continue;
                    // Each socket's stack is multiplied by the selected count, for example a stack
                    // of 1 with 3 items selected shows 3; checked makes overflow throw, and the
                    // catch below logs it.
                    foreach (object socket in Sockets(item)) { object si = Reflect.Get(socket, "Item"); Reflect.Set(si, "m_stack", checked(Convert.ToInt32(Reflect.Get(si, "m_stack")) * selected)); result.Add(socket); }
                }
            }
            catch (Exception ex) { Error("Socket preview unavailable; Epic Loot still handles socket returns", ex); }
        }
        /// <summary>
        /// Non-magic items have no sockets, so an empty array is returned instead of calling
        /// ReclaimSockets.
        /// </summary>
        static IEnumerable Sockets(object item) { object magic = magicItem.Invoke(null, new[] { item }); return magic == null ? Array.Empty<object>() : (IEnumerable)reclaimSockets.Invoke(null, new[] { magic }); }
        static void TooltipPostfix(object[] __args, ref string __result)
        {
            if (!Active || !hoverPreview.Value) return;
            try
            {
                if (!SacrificeVisible()) return;
                object item = __args[0];
                // When TryCalculate fails the tooltip is left unchanged; a null material list
                // means the item cannot be fully refunded and only a note is appended.
                object materials; if (!engine.TryCalculate(item, out materials)) return;
                if (materials == null) { __result += "\n\n<color=#ffcc66>Full-refund sacrifice unavailable for this item.</color>"; return; }
                var sb = new StringBuilder("\n\n<color=#ffcc66>Sacrifice returns (destroys this item)</color>");
                foreach (object cost in (IEnumerable)materials) sb.Append("\n").Append(Reflect.Get(cost, "Amount")).Append(" × ").Append(MaterialName((string)Reflect.Get(cost, "Item")));
                foreach (object socket in Sockets(item)) { object si = Reflect.Get(socket, "Item"), shared = Reflect.Get(si, "m_shared"); sb.Append("\n").Append(Reflect.Get(si, "m_stack")).Append(" × ").Append(Localize((string)Reflect.Get(shared, "m_name"))).Append(" (socket)"); }
                // Only the counts of marked effects are shown; ModificationSummary records no
                // attempt history.
                ModificationSummary marks = engine.GetModificationSummary(item);
                sb.Append("\nRecorded effects: ").Append(marks.AugmentedEffects).Append(" augmented; ").Append(marks.TemperedEffects).Append(" tempered.");
                RefundSettings s = CurrentSettings();
                sb.Append("\nCredits per marked effect: reroll ").Append(s.RerollCreditsPerMarkedEffect).Append("; temper ").Append(s.TemperCreditsPerMarkedEffect).Append(". Material multiplier: ×").Append(refundMultiplier.Value).Append('.');
                sb.Append("\nFull native recipe credits, independent of spending discounts. Not exact spending history. No double yield.");
                __result += sb.ToString();
            }
            catch (Exception ex) { Error("Refund tooltip unavailable; use the returns panel", ex); }
        }
        /// <summary>
        /// Maps a prefab name to its localized display name through ObjectDB; if GetItemPrefab
        /// yields null, the resulting exception is caught and logged by TooltipPostfix.
        /// </summary>
        static string MaterialName(string prefabName)
        {
            Type db = NeedType("ObjectDB"); object inst = Reflect.GetStatic(db, "instance"); GameObject prefab = (GameObject)RefundEngine.RequireMethod(db, "GetItemPrefab", new[] { typeof(string) }).Invoke(inst, new object[] { prefabName });
            object drop = prefab.GetComponent(NeedType("ItemDrop")), shared = Reflect.Get(Reflect.Get(drop, "m_itemData"), "m_shared"); return Localize((string)Reflect.Get(shared, "m_name"));
        }
        static string Localize(string token) { Type t = NeedType("Localization"); object inst = Reflect.GetStatic(t, "instance"); return (string)RefundEngine.RequireMethod(t, "Localize", new[] { typeof(string) }).Invoke(inst, new object[] { token }); }
        /// <summary>
        /// The inner exception is preferred because reflection Invoke wraps errors, and only texts
        /// new to Errors are logged; self must be set before any hook calls this.
        /// </summary>
        static void Error(string message, Exception ex) { string text = message + ": " + (ex.InnerException ?? ex).Message; if (Errors.Add(text)) self.Logger.LogWarning(text); }
    }
}
