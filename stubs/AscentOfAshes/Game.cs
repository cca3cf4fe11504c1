// Stand-in for the game "Ascent of Ashes", the host the loader is injected into: the game members
// the loader reaches, each doing its plain work, and a Main that plays a scripted session instead
// of taking input. Not the game itself.
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using HarmonyLib;

namespace Ascent.Engine
{
    public class GameRoot
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _Ready() => Console.WriteLine("[game] GameRoot ready.");
    }

    public class ModMetaData
    {
        public string Name = "", Author = "", ModVersion = "", GameVersion = "";
    }

    public static class ModManager
    {
        /// <summary>Reads the Mods dialog's lists and each ticked mod's About.xml.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadMods()
        {
            string user = ProjectSettings.GlobalizePath("user://");
            List<string> order = ReadList(Path.Combine(user, "ModOrder.xml"), "ModOrder");
            List<string> active = ReadList(Path.Combine(user, "ActiveMods.xml"), "ActiveMods");
            foreach (string folder in order.Where(active.Contains))
            {
                string about = Path.Combine(ProjectSettings.GlobalizePath("res://Mods"), folder, "About.xml");
                ModMetaData? meta = File.Exists(about) ? Recorder.ReadSimple<ModMetaData>(File.ReadAllText(about), "ModInfo", about) : null;
                Console.WriteLine(meta is null ? $"[game] Mods: '{folder}' has no About.xml" : $"[game] Mods: {meta.Name} {meta.ModVersion} by {meta.Author}");
            }
            Console.WriteLine($"[game] Mods list: {order.Count} listed, {active.Count} ticked.");
        }

        private static List<string> ReadList(string path, string root) =>
            File.Exists(path) ? Recorder.ReadSimple<List<string>>(File.ReadAllText(path), root, path) ?? new() : new();
    }

    public static class Program
    {
        public static void InjectorPostfix() => RenriMex.ModLoader.Entry.Bootstrap();

        public static int Main(string[] args)
        {
            var tree = new SceneTree();
            tree.Root.Title = "Ascent of Ashes";
            Directory.CreateDirectory(ProjectSettings.GlobalizePath("user://"));
            new Harmony("ascent.injector").Patch(AccessTools.Method(typeof(GameRoot), nameof(GameRoot._Ready)),
                postfix: new HarmonyMethod(typeof(Program), nameof(InjectorPostfix)));
            new GameRoot()._Ready();
            Config.UsingNamespaces = new List<string> { "Ascent.Maps", "Ascent.Entities" };
            ModManager.LoadMods();
            var parser = new Parser();
            parser.AddDirectory(ProjectSettings.GlobalizePath("res://Decs"));
            parser.Finish();
            World.Start(1);

            var mouse = new MouseMode();
            for (int i = 0; i < args.Length; i++)
            {
                string action = args[i];
                string? arg = action is "down" or "kill" || i + 1 >= args.Length ? null : args[++i];
                try
                {
                    switch (action)
                    {
                        case "tick":
                            for (int n = int.Parse(arg!); n > 0; n--) { mouse.Update(); tree.FlushDeferred(); }
                            break;
                        case "newworld": World.Start(int.Parse(arg!)); break;
                        case "hair": World.Active!.Colonist.Appearance.HairStyle = Find<HairStyleDec>(arg); break;
                        case "discover": ExpeditionManager.Instance.AddDestination(Find<DestinationDec>(arg)); break;
                        case "expedition":
                            ExpeditionManager.Instance.StartExpedition(new Expedition { Destination = new Destination { Dec = Find<DestinationDec>(arg) } });
                            break;
                        case "damage": World.Active!.Colonist.Health.Damage(new DamageData { Amount = float.Parse(arg!) }); break;
                        case "down": _ = new TaskIncapacitated(World.Active!.Colonist); break;
                        case "kill": World.Active!.Colonist.Kill(); break;
                        case "save": SaveMenu.StartSaveToFile(arg!); break;
                        case "load": SaveMenu.StartLoadFromFile(arg!); World.Active!.ActivateMap(); break;
                        default: Console.WriteLine($"[game] unknown action '{action}' — skipped."); if (arg != null) i--; break;
                    }
                }
                catch (Exception ex) { Console.WriteLine($"[game] action '{action} {arg}' failed: {ex.GetBaseException().Message}"); }
            }

            Console.WriteLine("=== screen ===");
            Console.WriteLine("window: " + tree.Root.Title);
            PrintNodes(tree.Root, 1);
            return 0;
        }

        private static T Find<T>(string? name) where T : Dec.Dec =>
            Database.Get<T>(name ?? "") ?? throw new KeyNotFoundException($"no {typeof(T).Name} named '{name}'");

        private static void PrintNodes(Node node, int depth)
        {
            foreach (Node child in node.GetChildren())
            {
                string text = child is Label label ? " \"" + label.Text + "\"" : "";
                string tip = child is Control { TooltipText.Length: > 0 } c ? " tooltip: " + c.TooltipText.Replace("\n", " / ") : "";
                Console.WriteLine(new string(' ', depth * 2) + child.GetType().Name + " " + child.Name + text + tip);
                PrintNodes(child, depth + 1);
            }
        }
    }
}

namespace Ascent.UI
{
    public enum MouseModeSelect { Select, Build }

    public class MouseMode
    {
        public MouseModeSelect Mode;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }

    public static class SaveMenu
    {
        public static string GetSaveFilePath(string name) => ProjectSettings.GlobalizePath("user://saves/" + name + ".sav");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartSaveToFile(string name)
        {
            World world = World.Active!;
            string path = GetSaveFilePath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, new[]
            {
                "seed=" + world.HomeMap.Data.Seed,
                "gender=" + world.Colonist.Gender,
                "hair=" + world.Colonist.Appearance.HairStyle?.DecName,
            });
            Console.WriteLine("[game] saved " + name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartLoadFromFile(string name)
        {
            Dictionary<string, string> save = File.ReadAllLines(GetSaveFilePath(name))
                .Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            var colonist = new Human(Enum.Parse<Gender>(save["gender"]));
            colonist.Appearance.HairStyle = Database.Get<HairStyleDec>(save["hair"]);
            World.Active = new World(int.Parse(save["seed"]), colonist);
            Console.WriteLine("[game] loaded " + name);
        }
    }
}

namespace Ascent.Worlds
{
    public class MapData { public int Seed; }
    public class Map { public MapData Data = new(); }

    public class World
    {
        public static World? Active;
        public Map HomeMap = new();
        public Human Colonist;

        public World(int seed, Human colonist) { HomeMap.Data.Seed = seed; Colonist = colonist; }

        /// <summary>A new world with one colonist, its map activated.</summary>
        public static void Start(int seed)
        {
            var colonist = new Human(Gender.Male);
            colonist.Appearance.HairStyle = HairStyleDec.AllMaleStyles.FirstOrDefault();
            Active = new World(seed, colonist);
            Active.ActivateMap();
        }

        /// <summary>Makes the home map live and redraws its pawns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateMap()
        {
            Console.WriteLine($"[game] map of world {HomeMap.Data.Seed} active.");
            Colonist.Rig.UpdateAppearance();
        }
    }
}

namespace Ascent.Maps
{
    public class DestinationDec : Dec.Dec
    {
        public string Label = "", Description = "";
    }

    public class Destination { public DestinationDec? Dec; }
    public class Expedition { public Destination? Destination; }

    public class ExpeditionManager
    {
        public static readonly ExpeditionManager Instance = new();
        public readonly List<DestinationDec> Known = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDestination(DestinationDec dec) { Known.Add(dec); Console.WriteLine("[game] discovered " + dec.Label); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartExpedition(Expedition expedition) =>
            Console.WriteLine("[game] expedition to " + expedition.Destination?.Dec?.Label);
    }
}

namespace Ascent.Entities
{
    public enum Gender { Male, Female }

    public class Entity { }

    public class Agent : Entity
    {
        public bool Dead;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill() { Dead = true; Console.WriteLine("[game] a pawn died."); }
    }

    public class HairStyleDec : Dec.Dec
    {
        public static List<HairStyleDec> AllMaleStyles = new();
        public static List<HairStyleDec> AllFemaleStyles = new();
        public Gender Gender;

        public override void PostLoad() => (Gender == Gender.Female ? AllFemaleStyles : AllMaleStyles).Add(this);
    }

    public class AppearanceData
    {
        public HairStyleDec? HairStyle;
        public string HairColor = "black", SkinColor = "tan";
    }

    public class Human : Agent
    {
        public Gender Gender;
        public AppearanceData Appearance = new();
        public ComplexHealthTracker Health;
        public RigNode Rig;

        public Human(Gender gender) { Gender = gender; Health = new ComplexHealthTracker(this); Rig = new RigNode(this); }
    }

    public class RigNode
    {
        private readonly Human human;
        public RigNode(Human human) { this.human = human; }

        /// <summary>Draws the pawn; a null hairstyle fails here, as in the game.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAppearance() =>
            Console.WriteLine($"[game] pawn drawn: {human.Gender}, hair {human.Appearance.HairStyle!.DecName}, {human.Appearance.HairColor}.");
    }

    public class DamageData { public float Amount; }

    public class ComplexHealthTracker
    {
        private readonly Entity owner;
        public float Damaged;
        public ComplexHealthTracker(Entity owner) { this.owner = owner; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(DamageData damage) { Damaged += damage.Amount; Console.WriteLine($"[game] {owner.GetType().Name} took {damage.Amount} damage."); }
    }
}

namespace Ascent.AI
{
    public class TaskIncapacitated
    {
        public readonly Agent Agent;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TaskIncapacitated(Agent agent) { Agent = agent; Console.WriteLine("[game] a pawn is down."); }
    }
}
