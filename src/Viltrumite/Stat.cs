using System.Reflection;
using RoR2;

namespace Viltrumite
{
    // The body's computed stats have private setters; their setters are found once by reflection.
    public static class Stat
    {
        public static readonly MethodInfo AttackSpeed = Find("attackSpeed"), Damage = Find("damage"), Armor = Find("armor");
        public static bool Ok => AttackSpeed != null && Damage != null && Armor != null;

        public static void Set(MethodInfo stat, CharacterBody body, float value) => stat?.Invoke(body, new object[] { value });
        private static MethodInfo Find(string name) => typeof(CharacterBody).GetProperty(name)?.GetSetMethod(true);
    }
}
