/*
 * Adds a Harmony prefix to the rig type's UpdateAppearance that gives a pawn with a null hairstyle
 * a style from its gender's pool before the original body runs. Install looks up the rig,
 * appearance, style-pool and human types, builds reader delegates for the members it needs, and
 * patches only when all of them resolved; otherwise it logs a warning and leaves the method
 * unpatched. The prefix relies on the static readers and members Install stored. Errors in either
 * method are logged and swallowed, so the game's own method still runs.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader;

/// <summary>
/// Save repair: a save naming a hairstyle from a mod that is gone loads that pawn with a null
/// HairStyle, and the game's UpdateAppearance then fails. A prefix on UpdateAppearance gives such
/// a pawn the first style of its gender's pool before the game draws it.
/// </summary>
internal static class AppearanceRepair
{
    /// <summary>
    /// Set by Install and read by the prefix; each takes the object that owns the member, except
    /// the two style-pool readers, which the prefix calls with null.
    /// </summary>
    private static Func<object, object?>? _hairStyle, _appearance, _gender, _maleStyles, _femaleStyles;
    private static Type? _appearanceType;
    /// <summary>
    /// The HairStyle field, or the property when there is no field; the prefix writes the chosen
    /// style through it.
    /// </summary>
    private static MemberInfo? _hairStyleMember;
    private static MemberInfo? _rigHuman;   // the rig's Human member, for the parameterless form

    public static void Install(Harmony harmony)
    {
        try
        {
            Type? rig = GameTypes.Resolve("Ascent.Entities.RigNode", "Ascent.Things.RigController");
            _appearanceType = GameTypes.Resolve("Ascent.Entities.AppearanceData", "Ascent.Things.AppearanceData");
            Type? pool = GameTypes.Resolve("Ascent.Entities.HairStyleDec", "Ascent.Things.HairStyleDec");
            Type? human = GameTypes.Resolve("Ascent.Entities.Human", "Ascent.Things.Human");
            _hairStyle = GameTypes.Reader(_appearanceType, "HairStyle");
            // Non-short-circuit, so a miss of either colour is recorded for the compat report.
            bool colours = GameTypes.Reader(_appearanceType, "HairColor") != null & GameTypes.Reader(_appearanceType, "SkinColor") != null;
            _maleStyles = GameTypes.Reader(pool, "AllMaleStyles");
            _femaleStyles = GameTypes.Reader(pool, "AllFemaleStyles");
            _appearance = GameTypes.Reader(human, "Appearance");
            _gender = GameTypes.Reader(human, "Gender");
            MethodInfo? target = rig is null ? null : AccessTools.Method(rig, "UpdateAppearance");
            if (target is null || _hairStyle is null || !colours || _maleStyles is null || _femaleStyles is null ||
                _appearance is null || _gender is null)
            {
                AshLog.Warn("Save repair: the game's appearance members did not all resolve — null-hairstyle repair is OFF (see ashloader.compat.json).");
                return;
            }
            _hairStyleMember = (MemberInfo?)AccessTools.Field(_appearanceType, "HairStyle") ?? AccessTools.Property(_appearanceType, "HairStyle");
            // The first field whose type can hold the human type, else the first such property;
            // when there is neither, the prefix can find the appearance only among the arguments.
            _rigHuman = rig!.GetFields(AccessTools.all).FirstOrDefault(f => human!.IsAssignableFrom(f.FieldType))
                        ?? (MemberInfo?)rig.GetProperties(AccessTools.all).FirstOrDefault(p => human!.IsAssignableFrom(p.PropertyType));
            // GetMethod looks the prefix up by name as public and static, so renaming it or
            // changing its access makes the lookup return null.
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(AppearanceRepair).GetMethod(nameof(UpdateAppearancePrefix),
                BindingFlags.Public | BindingFlags.Static)));
            AshLog.Info("Save repair installed: " + rig.Name + ".UpdateAppearance -> null-hairstyle repair.");
        }
        catch (Exception ex) { AshLog.Error("Installing the null-hairstyle save repair failed (non-fatal)", ex); }
    }

    public static void UpdateAppearancePrefix(object? __instance, object?[] __args)
    {
        try
        {
            object? human = null;
            // __args holds the patched method's arguments; the first non-null one of the
            // appearance type is taken, and a parameterless UpdateAppearance has none.
            object? appearance = __args?.FirstOrDefault(a => a != null && _appearanceType!.IsInstanceOfType(a));
            if (appearance is null && __instance != null && _rigHuman != null)
            {
                human = _rigHuman is FieldInfo f ? f.GetValue(__instance) : ((PropertyInfo)_rigHuman).GetValue(__instance);
                if (human != null) appearance = _appearance!(human);
            }
            // When the hairstyle is already set, or no appearance was found, the prefix returns
            // and the original runs unchanged.
            if (appearance is null || _hairStyle!(appearance) != null) return;

            // The gender is matched by name, in any case, so "Female" picks the female pool; any
            // other value, or an appearance taken from an argument (human stays null), picks the
            // male pool.
            bool female = human != null && string.Equals(_gender!(human)?.ToString(), "Female", StringComparison.OrdinalIgnoreCase);
            // The first element of the pool is used; an empty or non-enumerable pool gives null.
            object? style = (female ? _femaleStyles : _maleStyles)!(null!) is IEnumerable pool ? pool.Cast<object?>().FirstOrDefault() : null;
            if (style is null) { AshLog.Warn("Save repair: a pawn has no hairstyle and the style pool is empty — left as is."); return; }
            if (_hairStyleMember is FieldInfo hf) hf.SetValue(appearance, style);
            else ((PropertyInfo)_hairStyleMember!).SetValue(appearance, style);
            // The style is named by its DecName property when its type has one, else by the object
            // itself.
            AshLog.Warn("Save repair: a pawn's hairstyle came from a removed mod — gave it '" +
                        (style.GetType().GetProperty("DecName")?.GetValue(style) ?? style) + "'.");
        }
        catch (Exception ex) { AshLog.Error("Save repair: null-hairstyle repair failed (non-fatal)", ex); }
    }
}
