/*
 * Checks the dbmc_wisp_tower build piece. Its cost, mist field range and light intensities follow
 * the recipe, Demist Multiplier and Light Intensity settings on a tower that is already built. It
 * stands on three columns under a top, with snap points every 2 units. A column without snap
 * points is measured by its mesh. Register refuses missing parts and taken names. Build finds the
 * new tower as the one Demister absent before its build command, then walks up to that object's
 * ZNetView.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MistlandsControl;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TowerTests
    {
        /// <summary>
        /// Single throws unless the tower holds exactly one field.
        /// </summary>
        private static Demister Field(GameObject tower) => tower.GetComponentsInChildren<Demister>().Single();
        private static float[] Lights(GameObject tower) => tower.GetComponentsInChildren<Light>().Select(l => l.intensity).ToArray();

        private static GameObject Build(Game game)
        {
            // The snapshot is taken first so the new instance is the only one outside it.
            var before = new HashSet<Demister>(Demister.m_instances);
            game.Run("build dbmc_wisp_tower");
            return Demister.m_instances.Single(d => !before.Contains(d)).GetComponentInParent<ZNetView>().gameObject;
        }

        [Fact]
        public void TheWispTowerClearsMistAndShinesBySettingsLive()
        {
            using var game = new Game();
            // The first command shows the default cost; Build then takes its own snapshot, so only
            // the tower from its own command is picked.
            Assert.Contains("requires Wisp 5, Eitr 10, BlackMarble 30", game.Run("build dbmc_wisp_tower"));
            GameObject tower = Build(game);
            // The field starts at 40 and drops to 16 under multiplier 2.
            Assert.Equal(40f, Field(tower).m_forceField.endRange);
            Assert.Equal(new[] { 2f, 1.5f }, Lights(tower));
            game.Run("set 4 - De-Misting Items | Demist Multiplier | 2", "set 4 - De-Misting Items | Light Intensity | 2.5");
            Assert.Equal(16f, Field(tower).m_forceField.endRange);
            // Lights scale from their base values: 2 and 1.5 times 2.5 give 5 and 3.75, and times
            // 2 give 4 and 3, not compounded from the previous setting.
            Assert.Equal(new[] { 5f, 3.75f }, Lights(tower));
            game.Run("set 4 - De-Misting Items | Light Intensity | 2");
            Assert.Equal(new[] { 4f, 3f }, Lights(tower));
            // Recipes are written as Item[count].
            Assert.Contains("requires Stone 2", game.Run("set 4 - De-Misting Items | Wisp Tower Recipe | Stone[2]", "build dbmc_wisp_tower"));
            // Disabling the tower refuses new builds, while the standing one keeps a field of 8
            // and its base lights.
            string refused = game.Run("set 4 - De-Misting Items | Wisp Tower | false", "build dbmc_wisp_tower");
            Assert.Contains("dbmc_wisp_tower not in the build menu", refused);
            Assert.Contains("refused dbmc_wisp_tower", refused);
            Assert.Equal(8f, Field(tower).m_forceField.endRange);
            Assert.Equal(new[] { 2f, 1.5f }, Lights(tower));
        }

        [Fact]
        public void TheTowerStandsOnThreeColumnsWithItsOwnSnapPoints()
        {
            using var game = new Game();
            Transform tower = ZNetScene.instance.GetPrefab("dbmc_wisp_tower").transform;
            var children = Enumerable.Range(0, tower.childCount).Select(tower.GetChild).ToList();
            Assert.Equal(6f, children.Single(c => c.name == "DvergrMistTowerTop").localPosition.y);
            // Columns at 1, 3 and 5 and snap points at 0, 2, 4 and 6 mean each column is 2 units
            // tall, with the top resting at 6.
            Assert.Equal(new[] { 1f, 3f, 5f }, children.Where(c => c.name.StartsWith("BlackMarbleColumn")).Select(c => c.localPosition.y));
            Assert.Equal(new[] { 0f, 2f, 4f, 6f }, children.Where(c => c.CompareTag("snappoint")).Select(c => c.localPosition.y).OrderBy(y => y));
            // Only the top carries a box collider; the root has none.
            Assert.True(children.Single(c => c.name == "DvergrMistTowerTop").GetComponent<BoxCollider>());
            Assert.False(tower.GetComponent<BoxCollider>());
            Assert.Equal(10, tower.gameObject.layer);
        }

        [Fact]
        public void AColumnWithoutSnapPointsIsMeasuredByItsMesh()
        {
            var column = new GameObject("column");
            // The mesh bounds are 1.5 tall, so the three stacked columns put the top at 3 × 1.5 =
            // 4.5.
            column.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(1f, 1.5f, 1f)) };
            var tower = new GameObject("tower");
            WispTowerGeometry.Build(tower, column);
            Assert.Equal(4.5f, tower.transform.GetChild(0).localPosition.y);
            // A column with neither snap points nor a mesh cannot be measured, and Build throws.
            Assert.Throws<System.InvalidOperationException>(() => WispTowerGeometry.Build(new GameObject("flat"), new GameObject("no mesh")));
            Object.Destroy(tower);
            Object.Destroy(column);
        }

        [Fact]
        public void RegisterRefusesMissingPartsAndTakenNames()
        {
            using var game = new Game();
            List<GameObject> hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            WispTowerPieces registered = WispTowerPieces.Instance;
            // The name and hash table is read by reflection so a prefab can be hidden from hash
            // lookups.
            var hashes = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(ZNetScene.instance);
            // Hides a prefab from every lookup by name and hash; the returned action brings it back.
            System.Action Hide(GameObject prefab)
            {
                string name = prefab.name;
                prefab.name = "hidden";
                hashes.Remove(name.GetStableHashCode());
                return () => { prefab.name = name; hashes[name.GetStableHashCode()] = prefab; };
            }
            // Applies the change, registers a fresh instance against it, undoes the change,
            // disposes the fresh instance and puts the registered one back as Instance, then
            // returns the last non-empty log line.
            string Refusal(System.Func<System.Action> change)
            {
                System.Action undo = change();
                var fresh = new WispTowerPieces();
                fresh.Register(ZNetScene.instance, ObjectDB.instance, false);
                undo();
                fresh.Dispose();
                WispTowerPieces.Instance = registered;
                return game.Log.Split('\n').Last(l => l.Length > 0);
            }
            GameObject source = ZNetScene.instance.GetPrefab("dverger_demister_large");
            Assert.EndsWith("Native Wisp Torch build piece was not found.", Refusal(() => Hide(hammer[0])));
            Assert.EndsWith("Native Small Black Marble column was not found.", Refusal(() => Hide(hammer[1])));
            Assert.EndsWith("has no mist field.", Refusal(() => Hide(source)));
            // With nothing hidden, the name is already held by the registered tower.
            Assert.EndsWith("Another prefab already uses dbmc_wisp_tower.", Refusal(() => () => { }));
            // Pointing the tower's hash at another prefab makes the registered instance report a
            // collision, and the piece can no longer be built.
            hashes["dbmc_wisp_tower".GetStableHashCode()] = source;
            registered.Register(ZNetScene.instance, ObjectDB.instance, false);
            Assert.Contains("Wisp Tower unavailable: Prefab hash collision for dbmc_wisp_tower.", game.Log);
            Assert.Contains("refused", game.Run("build dbmc_wisp_tower"));
        }
    }
}
