/*
 * Hooks two optional recycler types with Harmony so that their payout lists come from this
 * plugin's refund calculation, while their own eligibility, removal and delivery code still runs.
 * Install patches each recycler's action method with a guard prefix and a Finish finalizer, and
 * its payout method with a prefix that replaces the native result. The guard builds the payout
 * once and parks it in a thread-static Frame. The payout prefix reuses that Frame when its item
 * matches, and Finish restores the previous Frame so that nested or failed calls leave no stale
 * state. An item that cannot be refunded makes the guard skip the native action entirely.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace JalleRix.EpicLootSalvageRecycler
{
    // Versioned, pinned foreign method signatures. Payout steps belong to their
    // recycler; this plugin supplies and validates the prepared non-null table.
    internal static class RecyclerAdapters
    {
        /// <summary>
        /// Per-thread payout prepared by a guard prefix and consumed by the payout prefix during
        /// the same native call.
        /// </summary>
        [ThreadStatic] static Frame frame;
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            // The last argument chooses where the payout list type is read: from the payout
            // method's return type when true, from its third parameter when false.
            InstallOne(harmony, log, "MidgardPlus.Content.TrashAndRecycle", "Recycle", "Yield", "1.56.5", true);
            InstallOne(harmony, log, "SeneaLUI.Recycle.NativeRecycler", "Take", "Gains", "1.0.0", false);
        }
        static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(RecyclerAdapters).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)); }
        static void InstallOne(Harmony harmony, ManualLogSource log, string name, string action, string gains, string version, bool tuples)
        {
            Type type = AccessTools.TypeByName(name);
            if (type == null) { log.LogInfo("Optional recycler absent: " + name); return; }
            // Single throws when the recycler's assembly carries zero or several BepInPlugin
            // attributes, so an unexpected layout stops the install before anything is patched.
            BepInPlugin attr = type.Assembly.GetTypes().SelectMany(t => t.GetCustomAttributes(typeof(BepInPlugin), false)).Cast<BepInPlugin>().Single();
            // Only an exact match on the version string is patched; any other version is logged
            // and left alone.
            if (attr.Version.ToString() != version) { log.LogWarning("Recycler adapter requires audited version " + version + ": " + name); return; }
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            // The action must take three parameters with Player first, because the guards read the
            // item from argument index 1.
            MethodInfo actionMethod = methods.Single(m => m.Name == action && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(Player));
            MethodInfo gainsMethod = methods.Single(m => m.Name == gains && m.GetParameters().Length == 3);
            Type listType = tuples ? gainsMethod.ReturnType : gainsMethod.GetParameters()[2].ParameterType;
            Type tuple = listType.GetGenericArguments().Single();
            // The list element must be a generic pair of ItemDrop and int, because Build
            // constructs each row from exactly those two values.
            if (tuple.GetGenericArguments()[0] != typeof(ItemDrop) || tuple.GetGenericArguments()[1] != typeof(int)) throw new InvalidOperationException("Recycler payout shape changed");
            // Finish is installed as a finalizer, so it runs whether the native action returns or
            // throws.
            harmony.Patch(actionMethod, Hook(tuples ? "MidgardGuard" : "SenealGuard"), null, null, Hook("Finish"));
            harmony.Patch(gainsMethod, Hook(tuples ? "MidgardYield" : "SenealGains"));
            log.LogInfo("Prepared equipment refund adapter: " + name + " " + version + ". Native eligibility/removal/delivery retained; non-decomposable and socketed inputs protected.");
        }
        static bool Prepare(object item, Type listType, out Frame state)
        {
            // Saves the outer Frame so that Finish, or the catch below, can put it back.
            state = frame;
            // Returning false makes the guard skip the native action, so a refused item is never
            // removed.
            try { frame = new Frame { Item = item, Rows = Build((ItemDrop.ItemData)item, listType) }; return frame.Rows != null; }
            catch (Exception ex) { frame = state; Plugin.Report("Recycler preflight blocked input before native removal", ex); return false; }
        }
        // Runs before native eligibility/removal/addition; preserves ineligibility and supplies a prepared list.
        static bool MidgardGuard(object[] __args, MethodBase __originalMethod, out Frame __state)
        {
            __state = frame;
            // When inactive, the native action runs unchanged and __state keeps the current Frame,
            // so Finish restores that same value.
            if (!Plugin.Active) return true;
            // The list type is taken from the return type of Yield on the declaring type; Single
            // throws if that name is overloaded.
            Type t = __originalMethod.DeclaringType.GetMethods(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic).Single(m => m.Name=="Yield").ReturnType;
            return Prepare(__args[1], t, out __state);
        }
        static bool SenealGuard(object[] __args, MethodBase __originalMethod, ref bool __result, out Frame __state)
        {
            __state = frame;
            if (!Plugin.Active) return true;
            Type t = __originalMethod.DeclaringType.GetMethods(BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic).Single(m => m.Name=="Gains").GetParameters()[2].ParameterType;
            // Preset so that a skipped native action reports failure to its caller.
            __result = false;
            return Prepare(__args[1], t, out __state);
        }
        /// <summary>
        /// Returning the exception unchanged lets Harmony rethrow it after the Frame has been
        /// restored.
        /// </summary>
        static Exception Finish(Exception __exception, Frame __state) { frame = __state; return __exception; }
        static bool MidgardYield(object[] __args, MethodBase __originalMethod, ref object __result)
        {
            if (!Plugin.Active) return true;
            // Uses the prepared rows only when the Frame holds the very same item object.
            // Otherwise it computes the rows afresh, falling back to an empty list of the return
            // type when Build yields null.
            __result = frame != null && frame.Item == __args[1] ? frame.Rows : Build((ItemDrop.ItemData)__args[1], ((MethodInfo)__originalMethod).ReturnType) ?? Activator.CreateInstance(((MethodInfo)__originalMethod).ReturnType);
            return false;
        }
        static bool SenealGains(object[] __args)
        {
            if (!Plugin.Active) return true;
            IList output = (IList)__args[2];
            // Same matching rule as MidgardYield, except the item is argument 0 and the caller's
            // list at index 2 is filled in place.
            IList rows = frame != null && frame.Item == __args[0] ? frame.Rows : Build((ItemDrop.ItemData)__args[0], output.GetType());
            // The output list is cleared first, so a null result leaves it empty.
            output.Clear(); if (rows != null) foreach (object row in rows) output.Add(row);
            return false;
        }
        static IList Build(ItemDrop.ItemData item, Type listType)
        {
            // Only single, unequipped, non-quest, unprotected items qualify. Any other item yields
            // null, which the guards turn into a skipped native action.
            if (item == null || item.m_stack != 1 || item.m_equipped || item.m_shared.m_questItem || RecyclerAPI.IsProtected(item)) return null;
            // Any socket count above zero refuses the item.
            object magic = Plugin.GetMagic(item); if (magic != null && ((IList)Reflect.Get(magic, "Sockets")).Count > 0) return null;
            // A quote that keeps the original item, as an enchantment-only refund does, also
            // returns null.
            Dictionary<string,int> refund; bool retained; if (!RecyclerAPI.TryGetRefund(item, 1, out refund, out retained) || retained) return null;
            IList rows = (IList)Activator.CreateInstance(listType); Type tupleType = listType.GetGenericArguments()[0];
            // Each material becomes one pair row, so a refund entry of 4 gives (that prefab's
            // ItemDrop, 4). A prefab that cannot be found throws.
            foreach (var pair in refund) { GameObject p = ObjectDB.instance.GetItemPrefab(pair.Key); if (p == null || p.GetComponent<ItemDrop>() == null) throw new InvalidOperationException("Missing prepared refund prefab " + pair.Key); rows.Add(Activator.CreateInstance(tupleType, p.GetComponent<ItemDrop>(), pair.Value)); }
            // An empty refund is treated the same as a refused item.
            return rows.Count > 0 ? rows : null;
        }
        sealed class Frame { internal object Item; internal IList Rows; }
    }
}
