/*
 * Finds by reflection the static GetSacrificeItems on a controller type that returns a List of the
 * given element type. It prefers an overload taking the nested SacrificeCategory enum and falls
 * back to a parameterless one.
 */
using System;
using System.Linq;
using System.Reflection;
namespace JalleRix.EpicLootSalvageRecycler {
internal static class EpicLootCompatibility {
    const BindingFlags AllMembers = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    internal static MethodInfo SacrificeItems(Type controller, Type listElement) {
        var list=typeof(System.Collections.Generic.List<>).MakeGenericType(listElement);
        var candidates=controller.GetMethods(AllMembers).Where(m=>m.Name=="GetSacrificeItems"&&m.IsStatic&&!m.IsGenericMethod&&m.ReturnType==list).ToArray();
        var category=controller.GetNestedType("SacrificeCategory",AllMembers);
        // Only exactly one match is accepted, so duplicate overloads fall through to the
        // parameterless check.
        if (category!=null&&category.IsEnum){var selected=candidates.Where(m=>m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==category).ToArray(); if(selected.Length==1) return selected[0];}
        var parameterless=candidates.Where(m=>m.GetParameters().Length==0).ToArray(); if(parameterless.Length==1) return parameterless[0];
        // Reached when neither shape yields exactly one candidate.
        throw new MissingMethodException(controller.FullName,"GetSacrificeItems() or GetSacrificeItems(SacrificeCategory) returning List<InventoryItemListElement>");
    }
}
}
