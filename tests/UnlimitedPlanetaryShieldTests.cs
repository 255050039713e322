/*
 * Checks the shield add-on's handling of planetary field generators beyond 80. It covers build
 * checks that no longer cap the count, and the generator matrix a planet's field is built from.
 * Generators places powered generators spaced along x, and tests then change a generator's power,
 * position or presence through the pool. The two Xs helpers turn the actual matrix and the
 * expected ids into lists of x values for comparison.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ModsPatch.Tests
{
    public class UnlimitedPlanetaryShieldTests
    {
        /// <summary>The planet's factory with count generators; generator id sits at x = 10 * id, powered.</summary>
        static PlanetFactory Generators(int count)
        {
            PlanetFactory f = World.New().factories[0];
            for (int i = 0; i < count; i++)
            {
                // Add returns a ref into the pool's storage, so the holder set through g lands in
                // the stored component. Its fourth component is the one the tests zero to cut
                // power.
                ref FieldGeneratorComponent g = ref f.defenseSystem.fieldGenerators.Add();
                g.holder = new Vector4(10 * g.id, 0, 0, 1);
            }
            return f;
        }

        static float[] Xs(PlanetATField field)
        {
            field.UpdateGeneratorMatrix();
            // Only the first generatorCount rows count, so any rows after them are ignored.
            return field.generatorMatrix.Take(field.generatorCount).Select(h => h.x).ToArray();
        }

        static float[] Xs(params (int from, int to)[] idRanges) =>
            idRanges.SelectMany(r => Enumerable.Range(r.from, r.to - r.from + 1)).Select(id => 10f * (id > 90 ? id - 80 : id)).ToArray();

        [Fact]
        public void BuildChecksAcceptAFieldGeneratorPast80()
        {
            PlanetFactory f = Generators(80);
            var item = new ItemProto { ID = 2209, prefabDesc = new PrefabDesc { isFieldGenerator = true } };
            var click = new BuildTool_Click { factory = f };
            click.buildPreviews.Add(new BuildPreview { item = item });
            var paste = new BuildTool_BlueprintPaste { factory = f };
            paste.bpPool.Add(new BuildPreview { item = item });
            paste.bpPool.Add(new BuildPreview { item = item });
            // Eighty generators already stand, so the clicked preview would be the 81st and the
            // pasted ones the 81st and 82nd, and all of them are accepted.
            Assert.True(click.CheckBuildConditions());
            Assert.Equal("80 / \u221E", click.cursorText);
            Assert.True(paste.CheckBuildConditions());
            Assert.All(click.buildPreviews.Concat(paste.bpPool), p => Assert.Equal(EBuildCondition.Ok, p.condition));
        }

        [Fact]
        public void UpTo80TheGamesOwnMatrixIsKept()
        {
            PlanetFactory f = Generators(80);
            // Generator 1 loses power yet stays in the expected list of all 80.
            f.defenseSystem.fieldGenerators.buffer[1].holder.w = 0;
            Assert.Equal(Xs((1, 80)), Xs(f.planetATField));
        }

        /// <summary>
        /// 100 generators: 1-10 unpowered, 11-90 apart, 91-100 on the spots of 11-20. The spread holds
        /// 11-90; when 50 loses power or is removed, 91 comes in; when 91 moves next to 90, 90 goes.
        /// </summary>
        [Theory, InlineData(0), InlineData(1), InlineData(2), InlineData(3)]
        public void Above80TheMatrixHoldsASpreadOfPoweredGenerators(int change)
        {
            PlanetFactory f = Generators(100);
            DataPool<FieldGeneratorComponent> pool = f.defenseSystem.fieldGenerators;
            for (int id = 1; id <= 10; id++) pool.buffer[id].holder.w = 0;
            for (int id = 91; id <= 100; id++) pool.buffer[id].holder.x = 10 * (id - 80);
            // Every expected list has 80 entries: 11 to 90; or 11 to 89 plus 905; or 39 entries
            // from 11 to 49 and 41 from 51 to 91.
            Assert.Equal(Xs((11, 90)), Xs(f.planetATField));
            // At x = 905, generator 91 sits 5 away from generator 90 at 900, and 90 is expected to
            // drop out.
            if (change == 1) pool.buffer[91].holder.x = 905;
            if (change == 2) pool.buffer[50].holder.w = 0;
            if (change == 3) pool.Remove(50);
            // In the last two cases, generator 91 enters at x = 110, the spot of generator 11.
            float[] expected = change == 0 ? Xs((11, 90)) : change == 1 ? Xs((11, 89)).Append(905f).ToArray() : Xs((11, 49), (51, 91));
            Assert.Equal(expected, Xs(f.planetATField));
        }
    }
}
