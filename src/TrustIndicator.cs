/*
 * Decides, once per session, whether mods flagged as unsigned may run and how their presence is
 * shown. Prepare collects their ids into Unsigned and logs each one with hashes of up to twelve
 * files under its Assemblies and Decs folders. It then either suppresses the on-screen marker for
 * a developer session or flag file, or reaches the Godot scene tree by reflection on the loaded
 * GodotSharp assembly. From the tree's root it tries the badge, then the window-title marker. It
 * returns false when neither lands, when the root cannot be found, or when anything throws. Every
 * Godot type, property and method is looked up by name at run time, so missing members mostly turn
 * into skipped steps rather than errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace RenriMex.ModLoader;

/// <summary>
/// The on-screen part of Ash Loader's code-signing gate.
///
/// When unsigned mods are admitted, each one is logged with the SHA-256 of its
/// protected files, and a visible marker is put on the game window.
///
/// Tiers (all logged; the marker is never silent):
///   1. ⚠ badge, top-right — a PanelContainer in a high-layer CanvasLayer added
///      to the scene tree's root.
///   2. Window-title marker — appends "UNVERIFIED MODS" to the root window's title.
///   3. FAIL CLOSED. Only when neither marker can be shown are the unsigned mods
///      suspended for this session.
///
/// A developer session or the Hub's developer-mode flag suppresses the on-screen
/// marker; the log record is still written.
/// </summary>
internal static class TrustIndicator
{
    /// <summary>
    /// Layer index for the badge's CanvasLayer; Godot draws higher layers over lower ones, so 200
    /// keeps the badge above UI layers with smaller numbers.
    /// </summary>
    private const int CanvasLayerNum = 200;
    private const string NodeName = "RenriMexTrustIndicator";
    /// <summary>
    /// File name looked for beside the loader's own assembly; see DevModeFlagSet for the accepted
    /// contents.
    /// </summary>
    private const string DevModeFlagName = "ashloader.devmode.txt";
    /// <summary>
    /// Most mod ids listed by name in the badge tooltip; the rest are summarised as a count.
    /// </summary>
    private const int TooltipNameLimit = 12;
    /// <summary>
    /// Most files hashed into the log per mod; files past this are only counted.
    /// </summary>
    private const int FileHashLimit = 12;

    /// <summary>
    /// Set to true only by Prepare's developer path; nothing in this class clears it, so it reads
    /// false until then.
    /// </summary>
    internal static bool Suppressed;

    /// <summary>
    /// Ids of unsigned mods from the last Prepare call, in list order. It starts empty, is replaced
    /// wholesale, and the badge text and tooltip read it.
    /// </summary>
    internal static string[] Unsigned = new string[0];

    /// <summary>
    /// Holds the CanvasLayer once its deferred add has been scheduled; stays null when the badge
    /// path was not taken or failed.
    /// </summary>
    private static object? _canvas; // the indicator Node
    /// <summary>
    /// Cached GodotSharp assembly, filled lazily by the Godot property.
    /// </summary>
    private static Assembly? _godot;

    /// <summary>
    /// Runs the decision in order: inventory, suppression, root lookup, badge, then title. True
    /// means unsigned mods may stay, and false is the fail-closed answer. With no unsigned mods it
    /// returns true at once, logging nothing and leaving Suppressed untouched.
    /// </summary>
    internal static bool Prepare(List<ModInfo> mods)
    {
        try
        {
            Unsigned = mods.Where(m => m.Unsigned).Select(m => m.Id).ToArray();
            if (Unsigned.Length == 0)
            {
                return true;
            }

            // Logging comes before the suppression check, so the hash record is written even in
            // developer sessions.
            LogUnsignedInventory(mods);

            bool devSession = DevConsole.Enabled;
            // The plain | evaluates both sides, so the flag file is read, and a read failure
            // logged, even when the developer console is already on.
            bool devFlag = DevModeFlagSet();
            if (devSession | devFlag)
            {
                Suppressed = true;
                AshLog.Warn($"[trust] warnings suppressed on screen for {Unsigned.Length} unverified mod(s) — " +
                            (devSession ? "developer session" : "developer mode enabled in the Hub") +
                            ". The record above still stands, and this session is NOT vetted.");
                return true;
            }

            int forced = ForcedTier();
            // A forced tier 3 skips the lookup, so the null-root branch below runs the same way as
            // for a tree that cannot be reached.
            object? root = forced == 3 ? null : ResolveRoot();
            if (root == null)
            {
                AshLog.Error("[trust] TIER 3 — cannot reach the Godot scene tree, so no unsigned-mod indicator can be shown. FAILING CLOSED: unsigned mods are suspended this session. Signed mods are unaffected. This normally means the game updated ahead of the loader.", null);
                return false;
            }

            // A forced tier 2 skips the badge and goes straight to the title marker; with no
            // override the badge is tried first.
            if (forced != 2 && TryAttachBadge(root))
            {
                AshLog.Info($"[trust] indicator armed for {Unsigned.Length} unsigned mod(s).");
                return true;
            }

            if (TryTitleMarker(root))
            {
                AshLog.Warn("[trust] TIER 2 — badge unavailable; window title marked instead.");
                return true;
            }

            AshLog.Error("[trust] TIER 3 — neither badge nor title marker could be applied. FAILING CLOSED: unsigned mods suspended this session.", null);
            return false;
        }
        catch (Exception ex)
        {
            AshLog.Error("[trust] indicator preparation failed — FAILING CLOSED, unsigned mods suspended.", ex);
            return false;
        }
    }

    private static bool DevModeFlagSet()
    {
        try
        {
            // Finds the folder holding the loader assembly. Location can be empty for an assembly
            // loaded from bytes, and that case lands in the false branch.
            string? dir = Path.GetDirectoryName(typeof(TrustIndicator).Assembly.Location);
            if (string.IsNullOrEmpty(dir))
            {
                return false;
            }

            string path = Path.Combine(dir, DevModeFlagName);
            if (!File.Exists(path))
            {
                return false;
            }

            // Surrounding whitespace is ignored, so a file holding TRUE and a newline counts,
            // while "yes" or "2" does not.
            string text = File.ReadAllText(path).Trim();
            return string.Equals(text, "1", StringComparison.Ordinal) ||
                   string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AshLog.Warn("[trust] developer-mode flag unreadable — keeping the warning ON: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The ??= only stores an assembly once one is found, so while GodotSharp is not loaded, each
    /// access scans the AppDomain again.
    /// </summary>
    private static Assembly? Godot =>
        _godot ??= AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "GodotSharp");

    /// <summary>
    /// Passing false makes GetType return null instead of throwing; nested types use the + form, as
    /// in Godot.Control+LayoutPreset.
    /// </summary>
    private static Type? GodotType(string name) => Godot?.GetType(name, false);

    /// <summary>
    /// Reaches the root Window through Engine.GetMainLoop, whose result must already be a
    /// SceneTree. Missing types, an early call or any exception yield null, which Prepare treats as
    /// failing closed.
    /// </summary>
    private static object? ResolveRoot()
    {
        try
        {
            Type? engineT = GodotType("Godot.Engine");
            Type? sceneTreeT = GodotType("Godot.SceneTree");
            if (engineT == null || sceneTreeT == null)
            {
                AshLog.Warn("[trust] GodotSharp types not found.");
                return null;
            }

            object? mainLoop = engineT.GetMethod("GetMainLoop", BindingFlags.Static | BindingFlags.Public)?.Invoke(null, null);
            if (mainLoop == null || !sceneTreeT.IsInstanceOfType(mainLoop))
            {
                AshLog.Warn("[trust] main loop is not a SceneTree yet.");
                return null;
            }

            // A missing Root property also yields null here.
            return sceneTreeT.GetProperty("Root", BindingFlags.Instance | BindingFlags.Public)?.GetValue(mainLoop);
        }
        catch (Exception ex)
        {
            AshLog.Error("[trust] resolving the scene tree failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Builds a CanvasLayer holding a PanelContainer that holds a Label, all outside the tree, then
    /// schedules the layer to be added under the root. Returns true only once that deferred call
    /// has been issued; styling and placement failures are tolerated and only logged.
    /// </summary>
    private static bool TryAttachBadge(object root)
    {
        try
        {
            Type? canvasT = GodotType("Godot.CanvasLayer");
            Type? panelT = GodotType("Godot.PanelContainer");
            Type? labelT = GodotType("Godot.Label");
            Type? nodeT = GodotType("Godot.Node");
            Type? controlT = GodotType("Godot.Control");
            if (canvasT == null || panelT == null || labelT == null || nodeT == null || controlT == null)
            {
                return false;
            }

            object canvas = Activator.CreateInstance(canvasT)!;
            canvasT.GetProperty("Layer")?.SetValue(canvas, CanvasLayerNum);
            // Godot node names are StringName values, so the string is wrapped through the
            // StringName(string) constructor.
            nodeT.GetProperty("Name")?.SetValue(canvas, Activator.CreateInstance(GodotType("Godot.StringName")!, new object[] { NodeName }));
            // ProcessMode Always keeps the layer processing while the game is paused.
            TrySetEnum(nodeT, canvas, "ProcessMode", "Godot.Node+ProcessModeEnum", "Always");

            object panel = Activator.CreateInstance(panelT)!;
            object label = Activator.CreateInstance(labelT)!;
            StyleBadge(controlT, labelT, panel, label);
            PlaceTopRight(controlT, panel);

            // The count drives the wording: 1 gives "1 unverified mod" and 3 gives "3 unverified
            // mods".
            labelT.GetProperty("Text")?.SetValue(label,
                Unsigned.Length == 1 ? "  ⚠  1 unverified mod  " : $"  ⚠  {Unsigned.Length} unverified mods  ");
            // The tooltip goes on the panel, which PlaceTopRight sets to stop mouse events, so
            // hovering the badge shows the list.
            controlT.GetProperty("TooltipText")?.SetValue(panel, TooltipBody());

            // The label becomes the panel's child, then the panel becomes the layer's child; none
            // of these nodes is in the tree yet.
            Invoke(nodeT, "AddChild", panel, label);
            Invoke(nodeT, "AddChild", canvas, panel);

            Type? variantT = GodotType("Godot.Variant");
            Type? godotObjT = GodotType("Godot.GodotObject");
            // CallDeferred takes Variant arguments, so the layer is wrapped with the
            // Variant.CreateFrom overload whose single parameter is exactly GodotObject; other
            // overloads are passed over.
            MethodInfo? createFrom = variantT != null
                ? variantT.GetMethods(BindingFlags.Static | BindingFlags.Public).FirstOrDefault(m =>
                    m.Name == "CreateFrom" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == godotObjT)
                : null;
            // Picks the two-parameter CallDeferred, which takes the method name plus a Variant
            // array.
            MethodInfo? callDeferred = nodeT.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == "CallDeferred" && m.GetParameters().Length == 2);
            if (createFrom == null || callDeferred == null)
            {
                return false;
            }

            object? variant = createFrom.Invoke(null, new object[] { canvas });
            // The array is built with Variant as its element type, because a plain object[] would
            // not match that parameter.
            Array args = Array.CreateInstance(variantT!, 1);
            args.SetValue(variant, 0);
            // Schedules root.add_child(canvas) for the engine's next idle point instead of adding
            // it during this call; the name uses Godot's snake_case form.
            callDeferred.Invoke(root, new object?[] { Activator.CreateInstance(GodotType("Godot.StringName")!, new object[] { "add_child" }), args });

            _canvas = canvas;
            return true;
        }
        catch (Exception ex)
        {
            AshLog.Error("[trust] building the badge failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Reads a QA override. Only the trimmed values "2" and "3" count, so " 3 " gives 3, while "4",
    /// "1" or an empty value give 0, meaning no override.
    /// </summary>
    private static int ForcedTier()
    {
        try
        {
            string? value = Environment.GetEnvironmentVariable("ASHLOADER_TRUST_FORCE_TIER");
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            if (value.Trim() != "2" && value.Trim() != "3")
            {
                return 0;
            }

            // Cannot fail, because the value was just checked to be "2" or "3".
            int tier = int.Parse(value.Trim());
            AshLog.Warn($"[trust] ★ TIER OVERRIDE ACTIVE — forcing tier {tier}. This is a QA affordance " +
                        "(ASHLOADER_TRUST_FORCE_TIER); it must never be set on a player's machine.");
            return tier;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// With 15 unsigned ids, the first 12 are listed, followed by "… and 3 more" and a pointer to
    /// the log. At 12 or fewer, all ids are listed and the pointer is left out.
    /// </summary>
    private static string TooltipBody()
    {
        string head = "These mods have not been reviewed by RenriMex:\n  • ";
        string tail = "\n\nThey run with full access to your account.";
        if (Unsigned.Length <= TooltipNameLimit)
        {
            return head + string.Join("\n  • ", Unsigned) + tail;
        }

        return head +
               string.Join("\n  • ", Unsigned.Take(TooltipNameLimit)) +
               $"\n  … and {Unsigned.Length - TooltipNameLimit} more" +
               "\n\nThe full list is in ashloader.log." +
               tail;
    }

    /// <summary>
    /// Gives the panel a flat style box with a 1-pixel border on each side, corner radius 4, and
    /// content margins of 5 vertically and 11 horizontally, plus a font colour for the label.
    /// Colours are RGBA floats in the 0–1 range, passed to Godot's Color constructor.
    /// </summary>
    private static void StyleBadge(Type controlT, Type labelT, object panel, object label)
    {
        try
        {
            Type? styleBoxT = GodotType("Godot.StyleBoxFlat");
            Type? colorT = GodotType("Godot.Color");
            Type? stringNameT = GodotType("Godot.StringName");
            // If any of these types is missing, the default theme stays and the badge is still
            // shown.
            if (styleBoxT == null || colorT == null || stringNameT == null)
            {
                return;
            }

            Func<float, float, float, float, object> color = (r, g, b, al) =>
                Activator.CreateInstance(colorT, new object[] { r, g, b, al })!;

            object style = Activator.CreateInstance(styleBoxT)!;
            Set(styleBoxT, style, "BgColor", color(0.055f, 0.06f, 0.07f, 0.94f));
            Set(styleBoxT, style, "BorderColor", color(0.62f, 0.13f, 0.16f, 0.95f));
            foreach (string side in new[] { "Left", "Right", "Top", "Bottom" })
            {
                Set(styleBoxT, style, "BorderWidth" + side, 1);
                Set(styleBoxT, style, "ContentMargin" + side, side == "Top" || side == "Bottom" ? 5f : 11f);
            }

            foreach (string corner in new[] { "TopLeft", "TopRight", "BottomLeft", "BottomRight" })
            {
                Set(styleBoxT, style, "CornerRadius" + corner, 4);
            }

            Set(styleBoxT, style, "AntiAliasing", true);

            // Theme override names are StringNames: "panel" for the PanelContainer's box and
            // "font_color" for the label text.
            controlT.GetMethod("AddThemeStyleboxOverride")?.Invoke(panel,
                new object[] { Activator.CreateInstance(stringNameT, new object[] { "panel" })!, style });
            controlT.GetMethod("AddThemeColorOverride")?.Invoke(label,
                new object[] { Activator.CreateInstance(stringNameT, new object[] { "font_color" })!, color(0.93f, 0.9f, 0.88f, 1f) });
            // Ignore on the label lets mouse events pass to the panel behind it, where the tooltip
            // is set.
            TrySetEnum(controlT, label, "MouseFilter", "Godot.Control+MouseFilterEnum", "Ignore");
        }
        catch (Exception ex)
        {
            AshLog.Warn("[trust] badge styling skipped (cosmetic): " + ex.Message);
        }
    }

    /// <summary>
    /// Anchors the panel to the window's top-right corner, then offsets it 96 down and 16 left of
    /// that corner.
    /// </summary>
    private static void PlaceTopRight(Type controlT, object panel)
    {
        try
        {
            // Growing from the begin side makes a wider label extend leftward, so the right edge
            // stays fixed near the corner.
            TrySetEnum(controlT, panel, "GrowHorizontal", "Godot.Control+GrowDirection", "Begin");

            MethodInfo? setPreset = controlT.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == "SetAnchorsPreset");
            Type? presetT = GodotType("Godot.Control+LayoutPreset");
            if (setPreset != null && presetT != null)
            {
                // Fills the argument list to fit whatever overload is found: the preset comes
                // first, and each later parameter takes its declared default, or false when none
                // is declared.
                ParameterInfo[] parameters = setPreset.GetParameters();
                object?[] args = new object?[parameters.Length];
                args[0] = Enum.Parse(presetT, "TopRight");
                for (int i = 1; i < parameters.Length; i++)
                {
                    args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : false;
                }

                setPreset.Invoke(panel, args);
            }

            Set(controlT, panel, "OffsetTop", 96f);
            Set(controlT, panel, "OffsetRight", -16f);
            // Stop makes the panel take hover events, which its tooltip needs.
            TrySetEnum(controlT, panel, "MouseFilter", "Godot.Control+MouseFilterEnum", "Stop");
        }
        catch (Exception ex)
        {
            AshLog.Warn("[trust] badge placement fell back to default corner: " + ex.Message);
        }
    }

    /// <summary>
    /// Best-effort property setter. A missing property is skipped by ?. and any exception from the
    /// setter, such as a type mismatch, is swallowed, so one failed style value does not stop the
    /// others.
    /// </summary>
    private static void Set(Type t, object target, string prop, object value)
    {
        try
        {
            t.GetProperty(prop)?.SetValue(target, value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends a marker to the root Window's title unless the title already contains UNVERIFIED in
    /// any letter case. A second call therefore leaves the title as is and still returns true.
    /// </summary>
    private static bool TryTitleMarker(object root)
    {
        try
        {
            // The root from ResolveRoot is read through Window's Title property; a null title is
            // treated as empty.
            PropertyInfo? title = GodotType("Godot.Window")?.GetProperty("Title", BindingFlags.Instance | BindingFlags.Public);
            if (title == null)
            {
                return false;
            }

            string current = title.GetValue(root) as string ?? "";
            if (current.IndexOf("UNVERIFIED", StringComparison.OrdinalIgnoreCase) < 0)
            {
                title.SetValue(root, current + "  —  UNVERIFIED MODS");
            }

            return true;
        }
        catch (Exception ex)
        {
            AshLog.Error("[trust] title marker failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Calls the first public instance method with this name and at least one parameter. It passes
    /// arg first and gives each later parameter its declared default or null. A missing method is
    /// skipped quietly, but exceptions from the call reach the caller's catch.
    /// </summary>
    private static void Invoke(Type t, string method, object target, object arg)
    {
        MethodInfo? info = t.GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(x => x.Name == method && x.GetParameters().Length >= 1);
        if (info == null)
        {
            return;
        }

        ParameterInfo[] parameters = info.GetParameters();
        object?[] args = new object?[parameters.Length];
        args[0] = arg;
        for (int i = 1; i < parameters.Length; i++)
        {
            args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
        }

        info.Invoke(target, args);
    }

    /// <summary>
    /// Parses the member name against the enum type found by name and sets the property. An unknown
    /// type, property or member, or any setter error, leaves the property unchanged without
    /// logging.
    /// </summary>
    private static void TrySetEnum(Type owner, object target, string prop, string enumTypeName, string member)
    {
        try
        {
            Type? enumT = GodotType(enumTypeName);
            PropertyInfo? property = owner.GetProperty(prop);
            if (enumT != null && property != null)
            {
                property.SetValue(target, Enum.Parse(enumT, member));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes one header, then for each unsigned mod a line with its SigReason and up to
    /// FileHashLimit hash lines. Files beyond the limit are still counted: with 20 protected files,
    /// 12 are hashed and the closing line reports 8 more.
    /// </summary>
    private static void LogUnsignedInventory(List<ModInfo> mods)
    {
        AshLog.Warn($"[trust] ★ {Unsigned.Length} UNVERIFIED mod(s) admitted this session " +
                    $"(gate off at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z):");
        foreach (ModInfo mod in mods.Where(x => x.Unsigned))
        {
            AshLog.Warn("[trust]   " + mod.Id + "  —  " + mod.SigReason);
            int hashed = 0;
            int total = 0;
            foreach (string file in ProtectedFiles(mod.Dir))
            {
                total++;
                if (hashed < FileHashLimit)
                {
                    // Makes the path relative to the mod folder, with forward slashes. For
                    // example, folder C:\mods\x and file C:\mods\x\Assemblies\a.dll give
                    // Assemblies/a.dll.
                    string relative = file.Substring(mod.Dir.Length).TrimStart('\\', '/').Replace('\\', '/');
                    AshLog.Warn("[trust]     " + Sha256(file) + "  " + relative);
                    hashed++;
                }
            }

            if (total > hashed)
            {
                AshLog.Warn($"[trust]     … and {total - hashed} more file(s) not hashed here");
            }
        }
    }

    /// <summary>
    /// Lazily yields every file, recursively, under Assemblies and then Decs, skipping an absent
    /// folder. Order within a folder follows the file system's enumeration, and that order decides
    /// which files fall inside the hash limit.
    /// </summary>
    private static IEnumerable<string> ProtectedFiles(string modDir)
    {
        foreach (string sub in new[] { "Assemblies", "Decs" })
        {
            string dir = Path.Combine(modDir, sub);
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>
    /// Returns the 64-character lowercase hex digest, or the marker text when the file cannot be
    /// opened or read, so one bad file does not break the inventory loop.
    /// </summary>
    private static string Sha256(string path)
    {
        try
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
        catch
        {
            return "<unreadable>";
        }
    }
}
