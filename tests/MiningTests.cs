/*
 * Checks the Black Marble section. Mining named Mistlands rocks with the mine command drops
 * BlackMarble and no Grausten. A Meadows location, a creep variant and an ore vein keep their own
 * drops. The yield setting multiplies naturally mined marble. Direct calls cover DropPolicy's hash
 * and name matching, MarbleDrops' copy of a stone-and-Grausten table, and MarbleYield's scaling,
 * which the test expects to stop once a piece has a creator or the object is no longer owned
 * locally. Count is checked to round a fractional product up with the fraction's probability and
 * to cap at int.MaxValue.
 */
using System.Collections.Generic;
using System.Linq;
using MistlandsControl;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MiningTests
    {
        [Fact]
        public void NaturalMistlandsStoneDropsBlackMarbleAndOtherStoneKeepsItsDrops()
        {
            using var game = new Game();
            // Seeds Unity's random generator so the drop rolls repeat from run to run.
            UnityEngine.Random.InitState(7);
            foreach (string rock in new[] { "cliff_mistlands1", "rock1_mistlands", "rock_mistlands1", "rock3_mistlands" })
            {
                string drops = game.Run("mine " + rock);
                Assert.Contains("BlackMarble", drops);
                Assert.DoesNotContain("Grausten", drops);
            }
            // The same rock mined in the Meadows keeps its plain Stone drop.
            Assert.Matches(@"^dropped: Stone \d+$", game.Run("mine cliff_mistlands1 Meadows").Trim());
            // The creep variant is not a target, so its drops stay Stone.
            Assert.Matches(@"^dropped: Stone \d+$", game.Run("mine cliff_mistlands1_creep").Trim());
            Assert.Matches(@"^dropped: Copper \d+, Stone \d+$", game.Run("mine MineRock_Copper").Trim());
            // With Mine from any stone off, the Mistlands cliff falls back to Stone.
            game.Run("set 2 - Black Marble | Mine from any stone | false");
            Assert.Matches(@"^dropped: Stone \d+$", game.Run("mine cliff_mistlands1").Trim());
        }

        [Fact]
        public void YieldMultipliesNaturalBlackMarbleOnly()
        {
            using var game = new Game();
            game.Run("set 2 - Black Marble | Black Marble Yield | 10");
            // With yield 10 the pillar drops 60 marble while the column stays at 2.
            Assert.Equal("dropped: BlackMarble 60", game.Run("mine dvergrprops_blackmarble_pillar").Trim());
            Assert.Equal("dropped: BlackMarble 2", game.Run("mine blackmarble_column_1").Trim());
        }

        [Fact]
        public void TargetsGoByPrefabHashAndNamesLoseEveryClone()
        {
            // A known hash maps back to its name, and rock3_mistlands gives null here;
            // silvervein_frac is on the exclusion list.
            Assert.Equal("rock1_mountain_frac", DropPolicy.NameForHash("rock1_mountain_frac".GetStableHashCode()));
            Assert.Null(DropPolicy.NameForHash("rock3_mistlands".GetStableHashCode()));
            Assert.True(DropPolicy.Excluded("silvervein_frac".GetStableHashCode()));
            // Every trailing (Clone) is stripped before matching, but matching is case-sensitive,
            // so Rock1_mistlands fails.
            Assert.True(DropPolicy.IsTarget("rock1_mistlands(Clone)(Clone)"));
            Assert.False(DropPolicy.IsTarget("Rock1_mistlands"));
            Assert.Null(DropPolicy.Normalize(null));
        }

        /// <summary>
        /// Uses distinctive non-default values (min 2, max 4, chance 0.5, one-of-each, stacks 3 to
        /// 5, weight 2) so the copy can be checked field by field.
        /// </summary>
        private static DropTable Table(params GameObject[] items)
        {
            var table = new DropTable { m_dropMin = 2, m_dropMax = 4, m_dropChance = 0.5f, m_oneOfEach = true };
            foreach (GameObject item in items)
                table.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = 3, m_stackMax = 5, m_weight = 2f });
            return table;
        }

        [Fact]
        public void TheAshlandsTableIsCopiedOnlyWhenItHoldsStoneAndGraustenAlone()
        {
            // The Grausten object carries a (Clone) suffix and must still be recognised.
            GameObject stone = new("Stone"), grausten = new("Grausten(Clone)"), marble = new("BlackMarble"), copper = new("Copper");
            DropTable copy = MarbleDrops.CopyAshlandsTable(Table(stone, grausten), marble);
            // Grausten's slot is taken by marble while Stone stays first, and the table and entry
            // settings carry over unchanged.
            Assert.Equal(new[] { stone, marble }, copy.m_drops.Select(d => d.m_item));
            Assert.Equal((2, 4, 0.5f, true, 3, 5, 2f), (copy.m_dropMin, copy.m_dropMax, copy.m_dropChance, copy.m_oneOfEach,
                copy.m_drops[1].m_stackMin, copy.m_drops[1].m_stackMax, copy.m_drops[1].m_weight));
            // A copy is refused for Stone alone, an extra item, a null item and a null marble
            // prefab; an empty table is not stone-only.
            Assert.Null(MarbleDrops.CopyAshlandsTable(Table(stone), marble));
            Assert.Null(MarbleDrops.CopyAshlandsTable(Table(stone, grausten, copper), marble));
            Assert.Null(MarbleDrops.CopyAshlandsTable(Table(stone, grausten, null), marble));
            Assert.Null(MarbleDrops.CopyAshlandsTable(Table(stone, grausten), null));
            Assert.False(MarbleDrops.StoneOnly(Table()));
        }

        [Fact]
        public void OnlyTheOwnerScalesAndPlayersPiecesStayNative()
        {
            using var game = new Game();
            game.Run("set 2 - Black Marble | Black Marble Yield | 3");
            GameObject marble = ObjectDB.instance.GetItemPrefab("BlackMarble"), stone = ObjectDB.instance.GetItemPrefab("Stone");
            GameObject rock = Object.Instantiate(ZNetScene.instance.GetPrefab("rock1_mistlands"));
            var roll = new List<GameObject> { stone, marble, marble };
            // Yield 3 turns each of the two marble entries into three: 1 stone + 6 marble = 7
            // items in a new list, and the input keeps its 3.
            Assert.Equal(new[] { stone, marble, marble, marble, marble, marble, marble }, MarbleYield.ScaleRoll(roll, rock.GetComponent<MineRock>()));
            Assert.Equal(3, roll.Count);
            Piece pillar = Object.Instantiate(ZNetScene.instance.GetPrefab("dvergrprops_blackmarble_pillar")).GetComponent<Piece>();
            // 4 marble times yield 3 gives 12; stone is returned unchanged at 4.
            Assert.Equal(12, MarbleYield.ScalePiece(pillar, marble, 4));
            Assert.Equal(4, MarbleYield.ScalePiece(pillar, stone, 4));
            rock.transform.SetParent(pillar.transform, false);
            // Parented under a pillar with no creator, the rock still scales to 7.
            Assert.Equal(7, MarbleYield.ScaleRoll(roll, rock.GetComponent<MineRock>()).Count);
            // Once the pillar has creator 5, the roll comes back as the same list and the piece
            // amount stays 4.
            pillar.SetCreator(5L);
            Assert.Same(roll, MarbleYield.ScaleRoll(roll, rock.GetComponent<MineRock>()));
            Assert.Equal(4, MarbleYield.ScalePiece(pillar, marble, 4));
            pillar.SetCreator(0L);
            // With the creator cleared but neither object owned locally, nothing is scaled.
            pillar.GetComponent<ZNetView>().GetZDO().SetOwner(false);
            rock.GetComponent<ZNetView>().GetZDO().SetOwner(false);
            Assert.Equal(4, MarbleYield.ScalePiece(pillar, marble, 4));
            Assert.Same(roll, MarbleYield.ScaleRoll(roll, rock.GetComponent<MineRock>()));
        }

        [Fact]
        public void CountRoundsTheFractionUpWithItsProbability()
        {
            UnityEngine.Random.InitState(3);
            // 3 × 1.5 = 4.5, so every result is 4 or 5 and about half round up, putting the mean
            // near 4.5.
            var counts = Enumerable.Range(0, 4000).Select(_ => MarbleYield.Count(3, 1.5f)).ToList();
            Assert.All(counts, c => Assert.InRange(c, 4, 5));
            Assert.InRange(counts.Average(), 4.45, 4.55);
            // Whole products are exact (2 × 10 = 20, 0 × 10 = 0).
            Assert.Equal(20, MarbleYield.Count(2, 10f));
            Assert.Equal(0, MarbleYield.Count(0, 10f));
            // A product past int.MaxValue is capped there rather than wrapping.
            Assert.Equal(int.MaxValue, MarbleYield.Count(int.MaxValue / 2, 10f));
        }
    }
}
