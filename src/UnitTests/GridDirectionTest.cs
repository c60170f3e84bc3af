/*
 * Checks that Opposite maps each of the eight GridDirection values to its reverse direction,
 * reading the result through its Is… property.
 */
using Game.Board.Build;
using NUnit.Framework;

namespace UnitTests {
    public static class GridDirectionTest {
        [Test]
        public static void TestOpposite() {
            Assert.IsTrue(GridDirection.E.Opposite().IsWest);
            Assert.IsTrue(GridDirection.W.Opposite().IsEast);
            Assert.IsTrue(GridDirection.Ne.Opposite().IsSouthWest);
            Assert.IsTrue(GridDirection.Nw.Opposite().IsSouthEast);
            Assert.IsTrue(GridDirection.Sw.Opposite().IsNorthEast);
            Assert.IsTrue(GridDirection.Se.Opposite().IsNorthWest);
            Assert.IsTrue(GridDirection.N.Opposite().IsSouth);
            Assert.IsTrue(GridDirection.S.Opposite().IsNorth);
        }
    }
}
