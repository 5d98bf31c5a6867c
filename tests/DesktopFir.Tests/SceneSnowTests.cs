/*
 * Checks the bookkeeping of falling snow: a SnowFlight carries particles, lands them on an area
 * split into columns and patches, and hands landed material out through DrainDeposits, while
 * TreeSnowMaterialPolicy decides how much a snow bed keeps, how many flakes to show and how
 * released clumps look. Material is tracked as an area total, and the tests check it moves between
 * active and deposited without being lost, including when landing is discarded or emission
 * overflows the capacity.
 */
using System.Collections.Generic;
using System.Windows;
using Xunit;

namespace DesktopFir.Tests {
    public class SceneSnowTests {
        // One outline at 20 % of a 100×100 area from y=100, ten columns; column 5 is patch 7.
        static SnowFlight.LandingArea Outline() {
            var row = new double[10]; var patch = new int[10];
            // NaN heights and patch -1 mark columns with no surface, so only column 5, spanning x
            // 50 to 60, can catch a flake.
            for (int i = 0; i < 10; i++) { row[i] = double.NaN; patch[i] = -1; }
            row[5] = 0.2; patch[5] = 7;
            return new SnowFlight.LandingArea { Bounds = new Rect(0, 100, 100, 100), Rows = new[] { row }, Patches = new[] { patch } };
        }

        // A flake falls from (50,0) and, a second later, has passed y=120: it lands on patch 7.
        static SnowFlight Landed() {
            var flight = new SnowFlight();
            flight.SetLanding(Outline(), false);
            flight.Emit(new List<SnowFlight.Particle> { new SnowFlight.Particle { Origin = new Point(50, 0), Size = 4, Born = 0 } });
            // Sample draws no sprites because by then the only flake has landed.
            Assert.Equal(0, flight.Sample(1.0, new SnowFlight.Sprite[8]));
            return flight;
        }

        [Fact]
        public void AFlakeLandsAndItsMaterialIsDrained() {
            SnowFlight flight = Landed();
            var deposits = new Dictionary<int, double>();
            flight.DrainDeposits(deposits);
            // Size 4 gives 0.28 × 4² = 4.48 units of area, all credited to patch 7.
            Assert.Equal(4.48, deposits[7], 6);
            Assert.Equal(4.48, flight.MaterialDepositedArea, 6);
            // A second drain yields nothing, so each deposit is handed out once.
            flight.DrainDeposits(deposits);
            Assert.Empty(deposits);
        }

        [Fact]
        public void DiscardedDepositsFallAgainInsteadOfVanishing() {
            SnowFlight flight = Landed();
            // Dropping the landing area with discard set puts landed material back into flight
            // instead of crediting it.
            flight.SetLanding(null, true);
            var deposits = new Dictionary<int, double>();
            flight.DrainDeposits(deposits);
            Assert.Empty(deposits);
            Assert.True(flight.HasParticles);
            Assert.Equal(0, flight.MaterialDepositedArea, 6);
            Assert.Equal(4.48, flight.MaterialActiveArea, 6);
        }

        [Fact]
        public void EmittingPastCapacityKeepsAllTheMaterial() {
            var flight = new SnowFlight();
            var batch = new List<SnowFlight.Particle>();
            // Each particle of Mass 1 counts as one unit of area, so the active total is Capacity
            // + 5.
            for (int i = 0; i < SnowFlight.Capacity + 5; i++) batch.Add(new SnowFlight.Particle { Mass = 1, Born = 0 });
            flight.Emit(batch);
            Assert.Equal(SnowFlight.Capacity + 5, flight.MaterialActiveArea, 6);
            // Every slot is already taken, so nothing can be reserved.
            Assert.Equal(0, flight.Reserve(10, 0));
        }

        /// <summary>
        /// Rows fit accepted = min(offered, (limit − stock) × area), with stock rising by accepted
        /// / area: (1 − 0.6) × 10 = 4 fills the first bed to 1.0, and 0.2 + 1 / 10 = 0.3 in the
        /// second; a NaN offer or zero area accepts nothing.
        /// </summary>
        [Theory]
        [InlineData(0.6, 5, 10, 1, 4, 1.0)]      // only the room up to the limit is taken
        [InlineData(0.2, 1, 10, 1, 1, 0.3)]      // all of a small offer
        [InlineData(1.0, 5, 10, 1, 0, 1.0)]      // a full bed takes nothing
        [InlineData(0.5, double.NaN, 10, 1, 0, 0.5)]
        [InlineData(0.5, 5, 0, 1, 0, 0.5)]
        public void RetainDepositKeepsWhatTheBedCanHold(double stock, double offered, double area, double limit, double accepted, double after) {
            Assert.Equal(accepted, TreeSnowMaterialPolicy.RetainDeposit(ref stock, offered, area, limit), 9);
            Assert.Equal(after, stock, 9);
        }

        /// <summary>
        /// Rows: 2400 area at unit 1 wants 100 flakes, 75 when brushed; a huge area is capped at
        /// 360, or 180 when brushed; zero area still asks for one.
        /// </summary>
        [Theory]
        [InlineData(2400, 1, false, 100)]
        [InlineData(2400, 1, true, 75)]
        [InlineData(1e9, 1, false, 360)]
        [InlineData(1e9, 1, true, 180)]
        [InlineData(0, 1, false, 1)]
        public void DesiredCountFollowsTheAreaWithinItsBounds(double area, double unit, bool brushed, int count) {
            Assert.Equal(count, TreeSnowMaterialPolicy.DesiredCount(area, unit, brushed));
        }

        [Fact]
        public void ReleasedClumpsShrinkToTheirMaterialButNeverGrow() {
            var big = new List<SnowFlight.Particle> { new SnowFlight.Particle { Mass = 10, VisualDiameter = 20 }, new SnowFlight.Particle { Mass = 10, VisualDiameter = 20 } };
            TreeSnowMaterialPolicy.SetReleaseAppearance(big);
            double covered = 0;
            foreach (var p in big) covered += 0.10883118872549019 * p.VisualDiameter * p.VisualDiameter;
            // The two released clumps together cover 0.75 of their combined mass of 20.
            Assert.Equal(0.75 * 20, covered, 6);
            var small = new List<SnowFlight.Particle> { new SnowFlight.Particle { Mass = 100, VisualDiameter = 2 } };
            TreeSnowMaterialPolicy.SetReleaseAppearance(small);
            // A clump whose material would call for a larger size keeps its diameter of 2.
            Assert.Equal(2, small[0].VisualDiameter);
        }

        [Fact]
        public void OnlyFreeMassFreeFlakesCountBySize() {
            Assert.Equal(0.28 * 16, TreeSnowMaterialPolicy.ParticleArea(new SnowFlight.Particle { Size = 4 }), 9);
            // A flake with a Duration counts for no area here.
            Assert.Equal(0, TreeSnowMaterialPolicy.ParticleArea(new SnowFlight.Particle { Size = 4, Duration = 1 }));
            // Physical area is mass times both scales: 2 × 3 × 3 = 18.
            Assert.Equal(18, TreeSnowMaterialPolicy.PhysicalArea(new SnowFlight.Particle { Mass = 2, ScaleX = 3, ScaleY = 3 }), 9);
        }
    }
}
