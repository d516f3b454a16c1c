/*
 * Drives a simulated game from text commands, one per call to Execute. Start points the BepInEx
 * config path into the game folder, sets the network mode and opens the main menu. Unless the run
 * is vanilla, it then attaches the plug-in to a persistent loader object, enters the world and
 * runs one frame. Execute splits each line into a command word and its argument and hands the
 * argument to one action. The actions share the plug-in's config (null when vanilla), the placed
 * counter that spreads out their spots, and the local player. Stop unloads the plug-in before
 * leaving the world.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using MistlandsControl;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// The host's part: lays out the game folder, loads the plug-in at the main menu as BepInEx does,
    /// enters the world as the game does, and carries out the player's and the game's actions.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Seconds per frame, so 20 frames a second; wait turns seconds into frames with it.
        /// </summary>
        public const float FrameTime = 0.05f;
        private GameObject loader;
        /// <summary>
        /// Stays null in a vanilla run; Entries then yields nothing, so settings prints nothing and
        /// set answers "no such setting".
        /// </summary>
        private ConfigFile config;
        /// <summary>
        /// Counts the spots handed out by Spot and is never reset, so each action gets the next
        /// cell of its grid.
        /// </summary>
        private int placed;

        /// <summary>
        /// Starts the game in dir: offline (port 0), as a server on port, or as a client of port on
        /// 127.0.0.1; vanilla leaves the plug-in out.
        /// </summary>
        public static Host Start(string dir, bool server = true, int port = 0, bool vanilla = false)
        {
            var host = new Host();
            // Set and created before the plug-in is added, so a config file it writes lands under
            // dir/BepInEx/config.
            Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            ZNet.SetServer(server, port);
            World.MainMenu();
            if (!vanilla)
            {
                host.loader = new GameObject("BepInEx_Manager");
                // Keeps the loader through scene changes such as relog; only Unload removes it.
                Object.DontDestroyOnLoad(host.loader);
                host.config = host.loader.AddComponent<Plugin>().Config;
            }
            World.Enter();
            // One frame after entering lets new objects run their first update before any command.
            host.Frames(1);
            return host;
        }

        /// <summary>When set, frames keep to real time (the example); else they run at once (tests).</summary>
        public bool Paced;

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Frame(FrameTime);
                // Sleeps 50 ms a frame only when Paced; otherwise frames run back to back.
                if (Paced)
                    System.Threading.Thread.Sleep((int)(FrameTime * 1000));
            }
        }

        /// <summary>Unloads the plug-in, as quitting the game does.</summary>
        public void Unload()
        {
            // Unity's truth test is false for null or destroyed objects, so a vanilla run or a
            // second Unload does nothing.
            if (loader)
                Object.Destroy(loader);
        }

        public void Stop()
        {
            // The plug-in goes first, as when quitting, and the world is left after it.
            Unload();
            World.Leave();
        }

        /// <summary>Carries out one command; false for quit.</summary>
        public bool Execute(string line, TextWriter output)
        {
            // Splitting into at most two parts keeps the argument whole. For example, "mine rock
            // Plains" gives the command "mine" and the argument "rock Plains". A blank line gives
            // "" and does nothing.
            string[] words = line.Trim().Split(' ', 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "": return true;
                case "quit": return false;
                case "wait":
                    // For example, "wait 0.12" gives 0.12 / 0.05 = 2.4, which rounds to 2 frames.
                    // An empty or non-numeric argument makes float.Parse throw out of Execute.
                    Frames((int)Math.Round(float.Parse(argument, CultureInfo.InvariantCulture) / FrameTime));
                    return true;
                case "settings": Settings(output); return true;
                case "set": Set(argument, output); return true;
                case "mine": Mine(argument, output); return true;
                case "cultivate": Cultivate(argument, output); return true;
                case "build": Build(argument, output); return true;
                case "equip": Equip(argument, output); return true;
                case "recipe": Recipe(argument, output); return true;
                case "relog": Relog(output); return true;
                default: output.WriteLine("unknown command: " + words[0]); return true;
            }
        }

        /// <summary>
        /// Sorts by section name in ordinal order, then by the tag's Order field, highest first,
        /// with a missing Order counted as 0. So Order 2 lists before an untagged entry, and that
        /// before Order -1.
        /// </summary>
        private IEnumerable<ConfigEntryBase> Entries() => config == null ? Enumerable.Empty<ConfigEntryBase>() :
            config.Entries.OrderBy(e => e.Definition.Section, StringComparer.Ordinal).ThenByDescending(e => Tag(e, "Order") ?? 0);

        /// <summary>A field of the entry's config-manager tag, read by name as a config manager does.</summary>
        private static object Tag(ConfigEntryBase entry, string field)
        {
            // Null tags are skipped. The first tag with a public field of that name holding a
            // non-null value supplies the answer.
            foreach (object tag in entry.Description.Tags)
                if (tag?.GetType().GetField(field)?.GetValue(tag) is { } value)
                    return value;
            return null;
        }

        /// <summary>
        /// The line takes the form "Section | Key = value", with " (read-only)" added only when the
        /// tag's ReadOnly field holds true.
        /// </summary>
        private static string Show(ConfigEntryBase entry) =>
            entry.Definition.Section + " | " + entry.Definition.Key + " = " + entry.GetSerializedValue() +
            (Tag(entry, "ReadOnly") is true ? " (read-only)" : "");

        private void Settings(TextWriter output)
        {
            foreach (ConfigEntryBase entry in Entries())
                output.WriteLine(Show(entry));
        }

        /// <summary>A config-manager edit: the entry takes the typed value at once.</summary>
        private void Set(string argument, TextWriter output)
        {
            // Expects exactly "Section | Key | value". Any other number of parts, or a section and
            // key that match no entry exactly, gives "no such setting".
            string[] parts = argument.Split('|').Select(p => p.Trim()).ToArray();
            ConfigEntryBase entry = parts.Length == 3 ? Entries().FirstOrDefault(e => e.Definition.Section == parts[0] && e.Definition.Key == parts[1]) : null;
            if (entry == null)
            {
                output.WriteLine("no such setting: " + argument);
                return;
            }
            // The text is converted to the entry's type. The frame after it gives the plug-in a
            // turn to react before the value is echoed.
            entry.SetSerializedValue(parts[2]);
            Frames(1);
            output.WriteLine(Show(entry));
        }

        /// <summary>
        /// An empty name means Mistlands. Other names are matched ignoring case, and an unknown one
        /// makes Enum.Parse throw.
        /// </summary>
        private static Heightmap.Biome Biome(string text) =>
            text.Length == 0 ? Heightmap.Biome.Mistlands : Enum.Parse<Heightmap.Biome>(text, true);

        /// <summary>A fresh spot in the biome's loaded ground, so actions do not land on each other.</summary>
        private Vector3 Spot(Heightmap.Biome biome)
        {
            World.LoadTerrain(biome);
            placed++;
            // Cells lie on a 7 by 7 grid, 2 m apart, from -6 to 6 around the biome centre. The
            // first call has placed = 1, giving x = 1 % 7 * 2 - 6 = -4 and z = 0 * 2 - 6 = -6.
            // After 49 spots the grid wraps.
            return WorldGenerator.BiomeCenter(biome) + new Vector3(placed % 7 * 2f - 6f, 0f, placed / 7 % 7 * 2f - 6f);
        }

        private static string Count(IEnumerable<(string name, int amount)> items)
        {
            // Adds up stacks by name in ordinal order, so stacks of Stone 3 and 2 read "Stone 5".
            // An empty list reads "nothing".
            var counts = items.GroupBy(i => i.name).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key + " " + g.Sum(i => i.amount)).ToList();
            return counts.Count == 0 ? "nothing" : string.Join(", ", counts);
        }

        private void Mine(string argument, TextWriter output)
        {
            string[] words = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            GameObject prefab = words.Length > 0 ? ZNetScene.instance.GetPrefab(words[0]) : null;
            if (!prefab)
            {
                output.WriteLine("unknown prefab: " + argument);
                return;
            }
            Vector3 point = Spot(Biome(words.Length > 1 ? words[1] : ""));
            // A snapshot of the drops already present, so only drops made by this mining are
            // counted and destroyed.
            var before = new HashSet<ItemDrop>(ItemDrop.s_instances);
            GameObject target = Object.Instantiate(prefab, point, Quaternion.identity);
            // A piece the Hammer builds stands here as the player's own; any other is natural.
            if (Table("Hammer").m_pieces.Contains(prefab))
                target.GetComponent<Piece>().SetCreator(1L);
            var hit = new HitData { m_point = point };
            // At most 100 swings while the target exists. Each swing uses the first kind of
            // damageable component found; the trailing truth test skips destroyed components, and
            // a target with none of them ends the loop.
            for (int swing = 0; target && swing < 100; swing++)
            {
                if (target.GetComponent<MineRock5>() is { } sections && sections) sections.Damage(hit);
                else if (target.GetComponent<MineRock>() is { } rock && rock) rock.Damage(hit);
                else if (target.GetComponent<Destructible>() is { } destructible && destructible) destructible.Damage(hit);
                else if (target.GetComponent<WearNTear>() is { } wear && wear) wear.Remove();
                else break;
            }
            // Drops are reported and then destroyed, so later commands start from an empty ground.
            List<ItemDrop> drops = ItemDrop.s_instances.Where(d => !before.Contains(d)).ToList();
            output.WriteLine("dropped: " + Count(drops.Select(d => (d.name.PrefabName(), d.m_itemData.m_stack))));
            foreach (ItemDrop drop in drops)
                Object.Destroy(drop.gameObject);
            if (target)
                Object.Destroy(target);
        }

        private static PieceTable Table(string tool) =>
            ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        private void Cultivate(string argument, TextWriter output)
        {
            Heightmap.Biome biome = Biome(argument);
            Vector3 point = Spot(biome);
            PieceTable table = Table("Cultivator");
            // The Cultivator's first piece stands for cultivating.
            Piece piece = table.m_pieces[0].GetComponent<Piece>();
            Player.m_localPlayer.SetBuildTable(table);
            // The return value tells whether the ghost may be placed there; a refusal stops before
            // anything is placed.
            bool allowed = Player.m_localPlayer.ShowGhost(piece, point);
            output.WriteLine("cultivate in " + biome + ": " + (allowed ? "allowed" : "refused"));
            if (!allowed)
                return;
            Player.m_localPlayer.PlaceGhost(piece);
            // Reads the terrain paint at the spot after placing, each channel to two decimals.
            Color paint = Heightmap.FindHeightmap(point).GetPaint(point);
            output.WriteLine(FormattableString.Invariant($"paint: {paint.r:0.##} {paint.g:0.##} {paint.b:0.##} {paint.a:0.##}"));
        }

        private static string Requirements(Piece.Requirement[] resources) =>
            string.Join(", ", resources.Select(r => r.m_resItem.name + " " + r.m_amount));

        private void Build(string argument, TextWriter output)
        {
            PieceTable table = Table("Hammer");
            // Matches a Hammer piece by its exact prefab name; destroyed entries in the list are
            // skipped.
            Piece piece = table.m_pieces.Find(p => p && p.name == argument)?.GetComponent<Piece>();
            if (!piece)
            {
                output.WriteLine("no such piece: " + argument);
                return;
            }
            Player.m_localPlayer.SetBuildTable(table);
            // Whether the piece shows in the player's build menu is reported on its own line;
            // placing is tried either way.
            bool listed = Player.m_localPlayer.GetBuildPieces().Contains(piece);
            output.WriteLine(argument + (listed ? " in the build menu, requires " + Requirements(piece.m_resources) : " not in the build menu"));
            Player.m_localPlayer.ShowGhost(piece, Spot(Heightmap.Biome.Mistlands));
            GameObject made = Player.m_localPlayer.PlaceGhost(piece);
            output.WriteLine(made ? "placed " + argument : "refused " + argument);
            if (!made)
                return;
            // One frame lets the new piece start up before its mist fields and lights are read.
            Frames(1);
            foreach (ParticleSystemForceField field in made.GetComponentsInChildren<ParticleSystemForceField>())
                output.WriteLine(FormattableString.Invariant($"mist radius: {field.endRange:0.##}"));
            foreach (Light light in made.GetComponentsInChildren<Light>())
                output.WriteLine(FormattableString.Invariant($"light {light.name}: {light.intensity:0.##}"));
        }

        private void Equip(string argument, TextWriter output)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(argument);
            if (!prefab)
            {
                output.WriteLine("unknown item: " + argument);
                return;
            }
            Player player = Player.m_localPlayer;
            // One item is added to the inventory and equipped; if equipping fails, nothing is
            // measured.
            if (!player.EquipItem(player.GetInventory().AddItem(prefab, 1)))
            {
                output.WriteLine(argument + " cannot be equipped");
                return;
            }
            // Two frames let the equipped item's status effect update, which sets its mist ball's
            // radius, before it is measured.
            Frames(2);
            output.WriteLine(FormattableString.Invariant($"mist radius around the player: {MistRadius(player):0.##}"));
        }

        /// <summary>The widest mist field of any demister within 5 m of the player.</summary>
        public static float MistRadius(Player player) => Demister.m_instances
            .Where(d => d && d.m_forceField && (d.transform.position - player.transform.position).sqrMagnitude < 25f)
            .Select(d => d.m_forceField.endRange).DefaultIfEmpty(0f).Max();

        private void Recipe(string argument, TextWriter output)
        {
            // A missing prefab or one without ItemDrop leaves the item null, and then there is no
            // recipe.
            ItemDrop item = ObjectDB.instance.GetItemPrefab(argument)?.GetComponent<ItemDrop>();
            Recipe recipe = item ? ObjectDB.instance.GetRecipe(item.m_itemData) : null;
            if (!recipe)
            {
                output.WriteLine("no recipe for " + argument);
                return;
            }
            ItemDrop.SharedData shared = item.m_itemData.m_shared;
            // Only the first icon is shown, or "none" when the list is empty.
            Sprite icon = shared.m_icons.FirstOrDefault();
            output.WriteLine("name: " + Localization.instance.Localize(shared.m_name));
            output.WriteLine("description: " + Localization.instance.Localize(shared.m_description));
            output.WriteLine("icon: " + (icon ? icon.name + " " + icon.texture.width + "x" + icon.texture.height : "none"));
            output.WriteLine("craftable: " + (recipe.m_enabled ? "yes" : "no") + (recipe.m_craftingStation ? " at " + Localization.instance.Localize(recipe.m_craftingStation.m_name) : ""));
            output.WriteLine("requirements: " + Requirements(recipe.m_resources));
        }

        private void Relog(TextWriter output)
        {
            // The inventory is saved before leaving, since leaving and re-entering gives a new
            // player.
            var saved = new ZPackage();
            Player.m_localPlayer.GetInventory().Save(saved);
            ObjectDB menu = World.Leave();
            // Re-entering with the database that Leave returned mimics going back through the main
            // menu.
            World.Enter(menu);
            Frames(1);
            // Loads from a fresh package over the saved bytes. The inventory is then listed by
            // drop prefab name with summed stacks.
            Player.m_localPlayer.GetInventory().Load(new ZPackage(saved.GetArray()));
            output.WriteLine("inventory: " + Count(Player.m_localPlayer.GetInventory().GetAllItems().Select(i => (i.m_dropPrefab.name, i.m_stack))));
        }
    }
}
