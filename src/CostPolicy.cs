/*
 * Scales cost amounts by percentages and rebuilds cost collections with the scaled amounts.
 * CopyCosts reads each item's amount and, when a ResourceCosts is given, its prefab name, runs
 * them through Scale, and keeps shallow clones of the items whose scaled amount is nonzero.
 */
using System;
namespace JalleRix.EpicLootSalvageRecycler {
public static class CostPolicy {
    public static int Scale(int amount, int percent) { return Scale(amount, percent, 100); }
    /// <summary>
    /// Rounds up over a 10000 denominator: amount 3 at 50% and 100% gives (15000 + 9999) / 10000 =
    /// 2. Long math keeps the product from overflowing, and checked throws if the result exceeds
    /// int.
    /// </summary>
    public static int Scale(int amount, int operationPercent, int resourcePercent) { if (amount < 0 || operationPercent < 0 || operationPercent > 100 || resourcePercent < 0 || resourcePercent > 100) throw new ArgumentOutOfRangeException(); return checked((int)(((long)amount * operationPercent * resourcePercent + 9999) / 10000)); }
    public static object CopyCosts(object source, string amountMember, int percent) { return CopyCosts(source, amountMember, percent, null, null); }
    /// <summary>
    /// Non-array sources need their element type as the first generic argument. They yield a List,
    /// and arrays yield an array. With resources null, every item uses 100%.
    /// </summary>
    public static object CopyCosts(object source, string amountMember, int percent, string prefabMember, ResourceCosts resources) { if (source == null) return null; var type=source.GetType(); var elementType= type.IsArray? type.GetElementType() : type.GetGenericArguments()[0]; var list=(System.Collections.IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(elementType)); foreach(var item in (System.Collections.IEnumerable)source){ int resourcePercent=resources==null?100:resources.Percent(Convert.ToString(Reflect.Get(item,prefabMember))); int adjusted=Scale(Convert.ToInt32(Reflect.Get(item,amountMember)),percent,resourcePercent); if (adjusted==0) continue; var clone=typeof(object).GetMethod("MemberwiseClone",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(item,null); Reflect.Set(clone,amountMember,adjusted); list.Add(clone);} if(!type.IsArray) return list; var arr=Array.CreateInstance(elementType,list.Count); list.CopyTo(arr,0); return arr; }
}
}
