/*
 * Temporarily swaps a Mistlands rock's drop table for a copy of an Ashlands section table in which
 * Grausten entries become BlackMarble, so the game's own damage or destroy code rolls the
 * substituted drops. Three Harmony patches call Begin in a prefix. Begin returns null unless the
 * config, ownership, biome and prefab checks pass; otherwise it returns a Scope that has already
 * written the replacement table into the rock component. The Postfix and Finalizer dispose the
 * Scope, which puts the original table back even when the patched method throws. The replacement
 * table, the scene it was built for and a capped set of logged notices are shared static state,
 * reset when ZNetScene.instance changes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MistlandsControl
{
    internal static class MarbleDrops
    {
        /// <summary>
        /// The scene for which replacement and missingLogged are valid; a different
        /// ZNetScene.instance invalidates both.
        /// </summary>
        private static ZNetScene cachedScene;
        private static DropTable replacement;
        private static bool missingLogged;

        /// <summary>
        /// hitPosition comes from the section patches; the whole-rock destroy path passes none and
        /// falls back to the transform position.
        /// </summary>
        internal static Scope Begin(Component rock, ZNetView view, DropTable table, Vector3? hitPosition = null)
        {
            var config = LiveConfig.Instance;
            // Returns null, keeping native drops, unless every toggle is on and this client owns a
            // valid network view.
            if (config == null || !config.Ready || !config.Current.Enabled ||
                !config.Current.MarbleSection || !config.Current.MarbleDrops ||
                !rock || !view || !view.IsValid() || !view.IsOwner() || table == null) return null;
            // Scope can only swap tables on these three component kinds.
            if (!(rock is MineRock5) && !(rock is MineRock) && !rock.GetComponent<DropOnDestroyed>()) return null;
            // On a scene change, Clear also empties the notice set, which the reset inside Resolve
            // does not touch.
            if (!ReferenceEquals(cachedScene, ZNetScene.instance)) Clear();

            var runtime = rock.gameObject.name;
            var zdo = view.GetZDO();
            // Hash is 0 when the view has no ZDO.
            var hash = zdo?.GetPrefab() ?? 0;
            var prefabName = DropPolicy.NameForHash(hash);
            var prefab = hash != 0 ? ZNetScene.instance?.GetPrefab(hash) : null;
            // Name fallback order: the DropPolicy table, then the normalized prefab name, then the
            // runtime object name, but the runtime name is used only when there is no hash.
            prefabName ??= prefab ? DropPolicy.Normalize(prefab.name) :
                (hash == 0 ? DropPolicy.Normalize(runtime) : null);
            // With a nonzero hash, target means DropPolicy knows that hash; only hashless rocks
            // are matched by name.
            var target = hash != 0 ? DropPolicy.NameForHash(hash) != null : DropPolicy.IsTarget(prefabName);
            // Excluded hashes or names, and anything under a Piece, keep their native drops.
            if (DropPolicy.Excluded(hash) ||
                (prefabName != null && DropPolicy.Excluded(prefabName.GetStableHashCode())) ||
                rock.GetComponentInParent<Piece>()) return null;

            // Use the actual contact. Centroids can sit on a neighbouring biome edge.
            var position = hitPosition ?? rock.transform.position;
            // The heightmap is tried first, then the world generator; if neither exists the biome
            // is None, which fails the Mistlands check.
            var heightmap = Heightmap.FindHeightmap(position);
            var generator = WorldGenerator.instance;
            var biome = heightmap ? heightmap.GetBiome(position)
                : generator != null ? generator.GetBiome(position.x, position.z)
                : Heightmap.Biome.None;
            if (biome != Heightmap.Biome.Mistlands) return null;

            // Sections retain the mod's existing stone-table eligibility gate.
            var stoneOnly = false;
            // Untargeted prefabs still qualify when the prefab asset's own table drops nothing but
            // Stone.
            if (!target && prefab && !prefab.GetComponent<Piece>())
            {
                var stone = ZNetScene.instance?.GetPrefab("Stone") ?? ObjectDB.instance?.GetItemPrefab("Stone");
                var section = prefab.GetComponent<MineRock5>();
                var legacy = prefab.GetComponent<MineRock>();
                var whole = prefab.GetComponent<DropOnDestroyed>();
                // Section, legacy and whole-rock tables are checked in that priority.
                stoneOnly = section ? StoneOnly(section.m_dropItems, stone) :
                    legacy ? StoneOnly(legacy.m_dropItems, stone) :
                    (whole && StoneOnly(whole.m_dropWhenDestroyed, stone));
            }

            if (!target && !stoneOnly)
            {
                if (rock is MineRock5 || rock is MineRock)
                {
                    // Kind 1 marks an unrecognized mining prefab, so each hash is logged at most
                    // once.
                    if (Notice(hash, 1))
                        Plugin.MiningInfo($"Black Marble: unrecognized mining prefab: hash={hash}, runtime={runtime}, prefab={prefabName ?? "unresolved"}. Native drops retained.");
                }
                return null;
            }

            var resolved = Resolve();
            // Without a resolved replacement, native drops stay in place.
            if (resolved == null) return null;
            if (Notice(hash, 3))
                Plugin.MiningInfo($"Black Marble: replacement applied: prefab={prefabName ?? "stone rock"}, " +
                    $"hash={hash}, runtime={runtime}, biome={biome}.");
            return new Scope(rock, table, resolved);
        }

        private static bool Notice(int hash, int kind)
        {
            // Packs the hash into the upper 32 bits and the kind into the lower 32. Casting
            // through uint stops a negative hash from sign-extending, so hash -1 with kind 3 gives
            // 0xFFFFFFFF00000003.
            var key = ((long)(uint)hash << 32) | (uint)kind;
            // Because the count is checked before Add, the set stops at 32 entries and no further
            // notices are logged until Clear.
            return notices.Count < 32 && notices.Add(key);
        }

        private static readonly HashSet<long> notices = new();

        /// <summary>
        /// Matches by reference to the canonical prefab when one is supplied, and otherwise by
        /// normalized name.
        /// </summary>
        private static bool Material(GameObject item, GameObject canonical, string name)
            => item && ((canonical && ReferenceEquals(item, canonical)) || DropPolicy.Normalize(item.name) == name);

        internal static bool StoneOnly(DropTable table, GameObject stone = null)
        {
            // A null or empty table never counts as stone-only.
            if (table?.m_drops == null || table.m_drops.Count == 0) return false;
            foreach (var drop in table.m_drops)
                if (!Material(drop.m_item, stone, "Stone")) return false;
            return true;
        }

        private static DropTable Resolve()
        {
            var scene = ZNetScene.instance;
            if (!ReferenceEquals(cachedScene, scene)) { cachedScene = scene; replacement = null; missingLogged = false; }
            // Built lazily once per scene. If the build fails, replacement stays null and the
            // search is retried on every call.
            if (replacement == null && scene)
            {
                var marble = scene.GetPrefab("BlackMarble") ?? ObjectDB.instance?.GetItemPrefab("BlackMarble");
                var stone = scene.GetPrefab("Stone") ?? ObjectDB.instance?.GetItemPrefab("Stone");
                var grausten = scene.GetPrefab("Grausten") ?? ObjectDB.instance?.GetItemPrefab("Grausten");
                // Candidates are tried in order, and the first one that yields a valid copy wins.
                foreach (var name in new[]
                {
                    "cliff_ashlands2_frac", "rock4_ashlands_frac", "cliff_ashlands1_frac"
                })
                {
                    // If the name lookup fails, this falls back to a linear search of m_prefabs by
                    // exact name.
                    var prefab = scene.GetPrefab(name) ?? scene.m_prefabs.Find((GameObject p) => p && p.name == name);
                    var rock = prefab ? prefab.GetComponent<MineRock5>() : null;
                    if (rock && marble) replacement = CopyAshlandsTable(rock.m_dropItems, marble, stone, grausten);
                    if (replacement != null)
                    {
                        Plugin.MiningInfo($"Black Marble: native source={name}, drops={replacement.m_dropMin}-{replacement.m_dropMax}, chance={replacement.m_dropChance}; Grausten replaced with BlackMarble, Stone preserved.");
                        break;
                    }
                }
            }
            // The warning is issued at most once per scene.
            if (replacement == null && !missingLogged)
            {
                Plugin.Warn("Could not resolve an Ashlands Grausten/Stone drop table and BlackMarble; native Mistlands drops are retained.");
                missingLogged = true;
            }
            return replacement;
        }

        /// <summary>
        /// Returns null unless every entry is Stone or Grausten and both kinds appear.
        /// </summary>
        internal static DropTable CopyAshlandsTable(DropTable source, GameObject marble,
            GameObject stonePrefab = null, GameObject graustenPrefab = null)
        {
            if (source?.m_drops == null || !marble) return null;

            // Preserve only complete Ashlands Grausten+Stone section tables.
            var stone = false; var grausten = false;
            foreach (var drop in source.m_drops)
            {
                // A single null item rejects the whole table.
                if (!drop.m_item) return null;
                if (Material(drop.m_item, stonePrefab, "Stone")) stone = true;
                else if (Material(drop.m_item, graustenPrefab, "Grausten")) grausten = true;
                else return null;
            }
            if (!stone || !grausten) return null;
            // A new table with new DropData entries leaves the Ashlands prefab's own table
            // unchanged.
            var copy = new DropTable
            {
                m_dropMin = source.m_dropMin,
                m_dropMax = source.m_dropMax,
                m_dropChance = source.m_dropChance,
                m_oneOfEach = source.m_oneOfEach,
                m_drops = new List<DropTable.DropData>(source.m_drops.Count)
            };
            foreach (var drop in source.m_drops)
            {
                copy.m_drops.Add(new DropTable.DropData
                {
                    m_item = Material(drop.m_item, graustenPrefab, "Grausten") ? marble : drop.m_item,
                    m_stackMin = drop.m_stackMin,
                    m_stackMax = drop.m_stackMax,
                    m_weight = drop.m_weight,
                    m_dontScale = drop.m_dontScale
                });
            }
            return copy;
        }

        /// <summary>
        /// Resets all cached state for the current scene, including the notice cap.
        /// </summary>
        internal static void Clear()
        {
            cachedScene = ZNetScene.instance;
            replacement = null;
            missingLogged = false;
            notices.Clear();
        }

        /// <summary>
        /// Owns one swapped table and restores the original on Dispose.
        /// </summary>
        internal sealed class Scope : IDisposable
        {
            internal readonly DropTable Original;
            private readonly MineRock5 sections;
            private readonly MineRock legacy;
            private readonly DropOnDestroyed whole;
            private bool ended;

            /// <summary>
            /// The constructor swaps the table immediately; original is whatever the patch read
            /// from the component.
            /// </summary>
            internal Scope(Component rock, DropTable original, DropTable table)
            {
                Original = original;
                sections = rock as MineRock5;
                legacy = rock as MineRock;
                // The else branch relies on Begin having confirmed a DropOnDestroyed on any rock
                // that is neither a MineRock5 nor a MineRock.
                if (sections) sections.m_dropItems = table;
                else if (legacy) legacy.m_dropItems = table;
                else { whole = rock.GetComponent<DropOnDestroyed>(); whole.m_dropWhenDestroyed = table; }
            }

            public void Dispose()
            {
                // The ended flag makes Dispose idempotent, because both Postfix and Finalizer call
                // it on a normal run.
                if (ended) return;
                ended = true;
                if (sections) sections.m_dropItems = Original;
                else if (legacy) legacy.m_dropItems = Original;
                else if (whole) whole.m_dropWhenDestroyed = Original;
            }
        }
    }

    /// <summary>
    /// Harmony passes the Scope from Prefix to Postfix and Finalizer through __state.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "DamageArea",
        new[] { typeof(int), typeof(HitData) })]
    internal static class MinedSection
    {
        // __1 is the HitData argument, and its m_point is the contact position used for the biome
        // lookup.
        static void Prefix(MineRock5 __instance, HitData __1, ZNetView ___m_nview,
            DropTable ___m_dropItems, out MarbleDrops.Scope __state)
            => __state = MarbleDrops.Begin(__instance, ___m_nview, ___m_dropItems, __1?.m_point);
        static void Postfix(MarbleDrops.Scope __state) => __state?.Dispose();
        // Returning the exception unchanged lets Harmony rethrow it after the table has been
        // restored.
        static Exception Finalizer(Exception __exception, MarbleDrops.Scope __state)
        { __state?.Dispose(); return __exception; }
    }

    [HarmonyPatch(typeof(Destructible), "Destroy", new[] { typeof(HitData) })]
    internal static class WholeRock
    {
        static void Prefix(Destructible __instance, ZNetView ___m_nview,
            GameObject ___m_spawnWhenDestroyed, out MarbleDrops.Scope __state)
        {
            var drops = __instance.GetComponent<DropOnDestroyed>();
            var table = drops ? drops.m_dropWhenDestroyed : null;
            // When the destroyed object spawns a minable section object, the table is nulled so
            // Begin declines and the spawned sections handle drops through their own patches.
            if (___m_spawnWhenDestroyed && (___m_spawnWhenDestroyed.GetComponent<MineRock5>() ||
                 ___m_spawnWhenDestroyed.GetComponent<MineRock>())) table = null;
            __state = MarbleDrops.Begin(__instance, ___m_nview, table);
        }
        static void Postfix(MarbleDrops.Scope __state) => __state?.Dispose();
        static Exception Finalizer(Exception __exception, MarbleDrops.Scope __state)
        { __state?.Dispose(); return __exception; }
    }

    /// <summary>Original Mistlands boulders use an RPC path rather than
    /// MineRock5.DamageArea. This isolates the whole-rock table.</summary>
    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    internal static class LegacyMinedSection
    {
        /// <summary>
        /// Same prefix, postfix and finalizer pattern as MinedSection, applied to the legacy
        /// component's table.
        /// </summary>
        static void Prefix(MineRock __instance, HitData __1, ZNetView ___m_nview,
            DropTable ___m_dropItems, out MarbleDrops.Scope __state)
            => __state = MarbleDrops.Begin(__instance, ___m_nview, ___m_dropItems, __1?.m_point);
        static void Postfix(MarbleDrops.Scope __state) => __state?.Dispose();
        static Exception Finalizer(Exception __exception, MarbleDrops.Scope __state)
        { __state?.Dispose(); return __exception; }
    }
}
