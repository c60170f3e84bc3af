/*
 * Checks route finding on small hand-built railroad layouts, where each connection is added with
 * its length and the direction a train leaves each end by. The first two tests pass node objects
 * straight to FindRoute on a fresh DistanceMatrix, with no construct call. The station tests first
 * put the nodes into a TopologyGraph, build the matrix with ConstructWithoutShunting or
 * ConstructBidirectional, and then query by station name. Each station check asserts distance,
 * directions and the list of stations on the route, which leaves out the origin and ends at the
 * destination. Two tests share one layout, so the two builds' expected distances can be compared.
 */
namespace Game.Topology
{
    using System.Collections.Generic;
    using System.Linq;
    using NUnit.Framework;
    using Railroad;

    /// <summary>
    /// Holds no shared state: every test makes its own matrix and nodes, so the tests do not depend
    /// on the order they run in.
    /// </summary>
    public static class StationDistanceMatrixTest
    {
        [Test]
        public static void SimpleTestNoCycles()
        {
            var dm = new DistanceMatrix<string, string>();

            var a = new TopologyNode<string, string>("a");
            var b = new TopologyNode<string, string>("b");
            var c = new TopologyNode<string, string>("c");
            var d = new TopologyNode<string, string>("d");
            var e = new TopologyNode<string, string>("e");
            var f = new TopologyNode<string, string>("f");

            // These five links form a ring a-b-c-d-e-a, each of length 1, where every node leaves
            // East toward the next node and West toward the previous one; f has no connections
            // yet.
            a.AddConnection(b, RailroadDirection.East, RailroadDirection.West, 1);
            b.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(d, RailroadDirection.East, RailroadDirection.West, 1);
            d.AddConnection(e, RailroadDirection.East, RailroadDirection.West, 1);
            e.AddConnection(a, RailroadDirection.East, RailroadDirection.West, 1);

            Assert.AreEqual(1, dm.FindRoute(a, b).Distance);
            // a to c goes a-b-c for 2, and a to d goes a-e-d for 2 rather than 3 the other way
            // round the ring.
            Assert.AreEqual(2, dm.FindRoute(a, c).Distance);
            Assert.AreEqual(2, dm.FindRoute(a, d).Distance);
            Assert.AreEqual(1, dm.FindRoute(a, e).Distance);
            // f has no connections at this point, so no route exists and the result is expected to
            // be null rather than a result object.
            Assert.AreEqual(null, dm.FindRoute(a, f));
            // The expected initial direction is the one a leaves by on the first link it takes:
            // East toward b and then c, West toward e and then d.
            Assert.AreEqual(RailroadDirection.East, dm.FindRoute(a, b).InitialDirection);
            Assert.AreEqual(RailroadDirection.East, dm.FindRoute(a, c).InitialDirection);
            Assert.AreEqual(RailroadDirection.West, dm.FindRoute(a, d).InitialDirection);
            Assert.AreEqual(RailroadDirection.West, dm.FindRoute(a, e).InitialDirection);

            // These links are added after the earlier queries and must show up in the later ones:
            // the new a-c link cuts a to c from 2 to 1, and f becomes reachable through c at 1 + 2
            // = 3.
            a.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 2);
            Assert.AreEqual(1, dm.FindRoute(a, b).Distance);
            Assert.AreEqual(1, dm.FindRoute(a, c).Distance);
            Assert.AreEqual(2, dm.FindRoute(a, d).Distance);
            Assert.AreEqual(1, dm.FindRoute(a, e).Distance);
            Assert.AreEqual(3, dm.FindRoute(a, f).Distance);
        }

        [Test]
        public static void SimpleTestWithCycle()
        {
            var dm = new DistanceMatrix<string, string>();

            var a = new TopologyNode<string, string>("a");
            var b = new TopologyNode<string, string>("b");
            var c = new TopologyNode<string, string>("c");

            // The three links form a triangle of length 1, but a and c each leave by East toward
            // the other, so both of b's links are on its West side and both of a's are on its East
            // side.
            a.AddConnection(b, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(b, RailroadDirection.East, RailroadDirection.West, 1);
            a.AddConnection(c, RailroadDirection.East, RailroadDirection.East, 1);

            Assert.AreEqual(1, dm.FindRoute(a, b).Distance);
            Assert.AreEqual(1, dm.FindRoute(a, c).Distance);
            Assert.AreEqual(1, dm.FindRoute(b, c).Distance);
            // Every pair is one link apart, so each expected direction is simply the one the
            // origin uses on that link: East from a and from c, West from b.
            Assert.AreEqual(RailroadDirection.East, dm.FindRoute(a, b).InitialDirection);
            Assert.AreEqual(RailroadDirection.East, dm.FindRoute(a, c).InitialDirection);
            Assert.AreEqual(RailroadDirection.East, dm.FindRoute(c, a).InitialDirection);
            Assert.AreEqual(RailroadDirection.West, dm.FindRoute(b, c).InitialDirection);
        }

        /// <summary>
        /// Stations are keyed by name from here on, and each variable is named after its station.
        /// </summary>
        [Test]
        public static void StationTestNoCycles()
        {
            var dm = new DistanceMatrix<string, string>();

            var w = new TopologyNode<string, string>("w");
            var c = new TopologyNode<string, string>("c");
            var e = new TopologyNode<string, string>("e");
            var y = new TopologyNode<string, string>("y");
            var f = new TopologyNode<string, string>("f");
            var d = new TopologyNode<string, string>("d");
            var m = new TopologyNode<string, string>("m");

            // c is the hub, with w and y on its West side and e and f on its East side; f is also
            // joined on its West side to d, m hangs off d's West side, and the y-c link has length
            // 0.
            w.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(e, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
            y.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 0);
            m.AddConnection(d, RailroadDirection.East, RailroadDirection.West, 1);
            d.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);

            // The graph keys its nodes by their values, and the matrix is built from it before any
            // query, so FindRoute below can take station names.
            var graph = new TopologyGraph<string, string>(new() { w, c, e, y, f, d, m });
            dm.ConstructWithoutShunting(graph);

            {
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("w", "c");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c" }));
            }
            {
                // The reverse query flips both directions to West, because c leaves by West toward
                // w.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("c", "w");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.West, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.West, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "w" }));
            }
            {
                // The y-c link has length 0, so y to e costs only the c-e link: 0 + 1 = 1.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "e");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "e" }));
            }
            {
                // The expected directions differ here: y can only leave East into c, but w lies on
                // c's West side, the side y comes in on, and the expected major direction is West;
                // the distance is 0 + 1 = 1.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "w");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.West, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "w" }));
            }
            {
                // The links along c, f, d, m add up to 0 + 1 + 1 + 1 = 3, yet 8 is expected; the
                // route comes into f on its West side and must leave on that same side toward d.
                // The bidirectional test below expects 3 for the same layout and station list.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "m");
                Assert.AreEqual(8, route.Distance);
                Assert.AreEqual(RailroadDirection.West, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "f", "d", "m" }));
            }
            {
                // A mandatory stop at the origin adds nothing: its first leg is empty.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("w", "w", "c");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c" }));
            }
        }

        [Test]
        public static void StationLargeTestWithCycle()
        {
            var dm = new DistanceMatrix<string, string>();

            var w = new TopologyNode<string, string>("w");
            var c = new TopologyNode<string, string>("c");
            var e = new TopologyNode<string, string>("e");
            var y = new TopologyNode<string, string>("y");
            var f = new TopologyNode<string, string>("f");
            var d = new TopologyNode<string, string>("d");
            var m = new TopologyNode<string, string>("m");

            // The same layout as the test above, plus a c-d link on which both c and d leave by
            // East; this closes the triangle c-f-d and puts c on d's East side next to f.
            w.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(e, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(d, RailroadDirection.East, RailroadDirection.East, 1);
            y.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 0);
            m.AddConnection(d, RailroadDirection.East, RailroadDirection.West, 1);
            d.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);

            var graph = new TopologyGraph<string, string>(new() { w, c, e, y, f, d, m });
            dm.ConstructWithoutShunting(graph);

            {
                // The new link gives c and d a direct route of length 1 both ways, and both
                // directions are East because each end leaves by East onto it.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("c", "d");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "d" }));
            }
            {
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("d", "c");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c" }));
            }
            {
                // With the new link, y reaches m as c, d, m for 0 + 1 + 1 = 2, leaving c by East
                // and d by West, without passing f, in place of the 8 expected without the link.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "m");
                Assert.AreEqual(2, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "d", "m" }));
            }
            {
                // The links along d, c, w, c, f add up to 1 + 1 + 1 + 1 + 1 = 5, yet 15 is
                // expected; w has only c as a neighbour, so the stop at w makes the route come
                // back out on the side it went in.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("m", "w", "f");
                Assert.AreEqual(15, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "d", "c", "w", "c", "f" }));
            }
            {
                // The remaining checks repeat queries from the test above and expect the same
                // results, so the added link must not change routes that do not use it.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("w", "c");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c" }));
            }
            {
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("c", "w");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.West, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.West, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "w" }));
            }
            {
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "e");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "e" }));
            }
            {
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "w");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.West, route.MajorDirection);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "w" }));
            }
        }

        [Test]
        public static void StationTestBidirectional()
        {
            var dm = new DistanceMatrix<string, string>();

            var w = new TopologyNode<string, string>("w");
            var c = new TopologyNode<string, string>("c");
            var e = new TopologyNode<string, string>("e");
            var y = new TopologyNode<string, string>("y");
            var f = new TopologyNode<string, string>("f");
            var d = new TopologyNode<string, string>("d");
            var m = new TopologyNode<string, string>("m");

            w.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(e, RailroadDirection.East, RailroadDirection.West, 1);
            c.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);
            y.AddConnection(c, RailroadDirection.East, RailroadDirection.West, 0);
            m.AddConnection(d, RailroadDirection.East, RailroadDirection.West, 1);
            d.AddConnection(f, RailroadDirection.East, RailroadDirection.West, 1);

            var graph = new TopologyGraph<string, string>(new() { w, c, e, y, f, d, m });
            // The layout and queries match StationTestNoCycles, but the matrix is built with
            // ConstructBidirectional, and MajorDirection is not asserted.
            dm.ConstructBidirectional(graph);

            {
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("w", "c");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c" }));
            }
            {
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("c", "w");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.West, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "w" }));
            }
            {
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "e");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "e" }));
            }
            {
                // y to w expects the same initial direction East and distance 1 as the
                // shunting-free build.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "w");
                Assert.AreEqual(1, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "w" }));
            }
            {
                // y to m expects 3, the plain sum 0 + 1 + 1 + 1 of the links, where the
                // shunting-free build of the same layout expects 8 for the same station list.
                DistanceMatrix<string, string>.RoutingResult route = dm.FindRoute("y", "m");
                Assert.AreEqual(3, route.Distance);
                Assert.AreEqual(RailroadDirection.East, route.InitialDirection);
                Assert.IsTrue(route.Route.SequenceEqual(new List<string> { "c", "f", "d", "m" }));
            }
        }
    }
}
