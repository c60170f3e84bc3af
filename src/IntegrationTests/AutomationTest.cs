/*
 * Integration tests that load one test level, create scheduled trains through accepted contracts,
 * attach a TrainAutomation with a trigger and a list of entries to a contract, and then step the
 * running game frame by frame to check that the entries took effect when the trigger fired. Every
 * test keeps the same order: SetupScene, activate the board, check the station count, build
 * schedule and contract, attach the automation and its entries, wait for trains to appear, call
 * TimeFaster, then poll train and node state each frame. All entries are attached before the wait
 * for trains begins, so they are in place by the first frame that is checked. The tests share the
 * game state reached through GameController and StationRepository, and look up stations and nodes
 * by the names the level defines.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Automation;
using Game.Automation.action;
using Game.Contract;
using Game.Railroad;
using Game.Schedule;
using Game.Train;
using UnityEngine;
using NUnit.Framework;
using UnityEngine.TestTools;

namespace IntegrationTests
{
    /// <summary>
    /// Each test is a Unity coroutine: yield return null waits one frame, WaitForEndOfFrame waits
    /// for the end of the current frame, and an NUnit assert inside a loop fails the test in the
    /// frame where it stops holding. None of the polling loops counts frames, so a condition that
    /// never comes true keeps the test running.
    /// </summary>
    public class AutomationTest : BaseIntegrationTest
    {
        /// <summary>
        /// A static constructor runs before the first instance is created, so CurrentLevel names
        /// the level before Setup or any test method executes; every station and node name used
        /// below refers to that level.
        /// </summary>
        static AutomationTest()
        {
            LevelConfiguration.CurrentLevel = "test/automationTest";
        }

        /// <summary>
        /// Hides the base Setup with new and calls it, so the SetUp attribute here triggers the
        /// base preparation before each test; code added below base.Setup() would run after that
        /// preparation.
        /// </summary>
        [SetUp]
        public new void Setup()
        {
            base.Setup();
        }

        /// <summary>
        /// A westbound train stops at Central and passes East End; arriving at Central on visit 1
        /// should allocate three manual semaphores and set two switches. Because the semaphore
        /// variable is reassigned, the polls watch only 9:4: Free on every frame before arrival,
        /// Allocated on the first frame after, and the train must then finish in the sink at the
        /// end of the named track.
        /// </summary>
        [UnityTest]
        public IEnumerator StationArrivalTurnSemaphoreGreen()
        {
            SetupScene();

            // ActivateAll runs after SetupScene and before any lookup; every test repeats this
            // pair in the same order.
            GameController.GameBoard.ActivateAll();
            // Three stations are expected; the GetStationByName lookups below depend on this being
            // the level that is loaded.
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station central = StationRepository.GetStationByName("Central");
            
            // Train name, a start offset of zero hours and the direction, then a stop at Central,
            // a pass through East End, one locomotive and two passenger cars.
            ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0),RailroadDirection.West)
                                                .WithStop(central,1)
                                                .WithPass(eastEnd,1)
                                                .HavingLocomotive()
                                                .HavingPassengerCars(2)
                                                .Build();
            // The trailing arguments are the same in every contract of this class except the
            // fourth, which is 200 for the first contract and 300 for the second one in the
            // two-train tests.
            Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                    1, 2000, 400, 100);

            // The trigger is arrival at Central with visit ordinal 1; Station and
            // SameStationVisitOrdinalNumber are set together for every station-based trigger here.
            TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.StationArrival)
            {
                SameStationVisitOrdinalNumber = 1,
                Station = central
            };
            // Entries are appended after the automation is added to the contract, but all before
            // the wait for trains starts; each test adds exactly one automation.
            contract.Automation.Add(automation);

            // The as cast yields null when the name is missing or the node is not a Semaphore;
            // that null would only surface later as a NullReferenceException when AllocationState
            // is read or the entry is used.
            Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            ManualSemaphoreAutomationEntry semaphoreEntry =
                    new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            // The same variable is reused for each semaphore entry, so after the third lookup it
            // holds 9:4 and only that semaphore is checked by the assertions further down.
            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            Connection connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            Connection connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            // A SwitchAutomationEntry carries the switch and the two connections it should join;
            // the track named 7,3-8,4 appears in both switch entries, so both switches share that
            // piece.
            SwitchAutomationEntry switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
             switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);

            // The train appears only after some frames, so this waits at the end of each frame
            // until TrainController lists at least one train.
            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }
            // With a single contract only one train is expected, so First() picks it; TimeFaster
            // is then called once, before polling begins.
            Game.Train.Train train = GameController.TrainController.Trains.First();
            GameController.TimeController.TimeFaster();
            // A do-while runs the assertion on the first frame too, so a semaphore already
            // Allocated when the train appears fails at once; the loop ends on the first frame in
            // which LastStation is set.
            do
            {
                Assert.IsTrue(semaphore.AllocationState == Node.State.Free);
                yield return null;
            } while (train.LastStation == null);
            // This check follows directly after that frame, so the entry must have allocated 9:4
            // no later than the frame in which the train recorded its arrival.
            Assert.IsTrue(semaphore.AllocationState == Node.State.Allocated);
            // Waits, with no frame limit, until the train reports InSink.
            do
            {
                yield return null;
            } while (!train.InSink);
            // connection1 is reused to hold the track whose endpoint is the expected sink.
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            // Single() throws unless the train occupies exactly one node, and First() throws if
            // the track has no Sink endpoint; the comparison passes only when that one node is the
            // sink at the end of this track.
            Assert.IsTrue(train.OccupiedNodes.Single() == connection1.EndPoints.OfType<Sink>().First());
            yield return null;
        }
        
        /// <summary>
        /// An eastbound train stops at Coach Yard; on its first arrival an
        /// AutoSemaphoreAutomationEntry should allocate semaphore 5:4 together with the track given
        /// as its Connection, and the train should then finish in the sink at the end of that same
        /// track.
        /// </summary>
        [UnityTest]
        public IEnumerator StationArrivalTurnAutoSemaphoreGreen()
        {
                SetupScene();

                GameController.GameBoard.ActivateAll();
                Assert.AreEqual(3, StationRepository.GetStationsCount());

                Station eastEnd = StationRepository.GetStationByName("East End");
                Station coachYard = StationRepository.GetStationByName("Coach Yard");
                
                ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0),RailroadDirection.East)
                        .WithStop(coachYard,1)
                        .WithPass(eastEnd,1)
                        .HavingLocomotive()
                        .HavingPassengerCars(2)
                        .Build();
                Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                        TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                        1, 2000, 400, 100);

                TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.StationArrival)
                {
                        SameStationVisitOrdinalNumber = 1,
                        Station = coachYard
                };
                contract.Automation.Add(automation);

                Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:5:4") as Semaphore;
                Connection connection = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
                // An auto semaphore entry sets the state of the semaphore and names the track it
                // routes onto; both nodes are checked right after arrival.
                AutoSemaphoreAutomationEntry entry = new AutoSemaphoreAutomationEntry(semaphore)
                {
                        SemaphoreState = Node.State.Allocated,
                        Connection = connection
                };
                automation.Entries.Add(entry);

                // Same spawn wait as in the first test; with one contract the first train listed
                // is this contract's train.
                while (!GameController.TrainController.Trains.Any())
                {
                        yield return new WaitForEndOfFrame();
                }
                Game.Train.Train train = GameController.TrainController.Trains.First();
                GameController.TimeController.TimeFaster();
                do
                {
                        // Until the train records Coach Yard as its last station, 5:4 must be Free
                        // on every frame.
                        Assert.IsTrue(semaphore.AllocationState == Node.State.Free);
                        yield return null;
                } while (train.LastStation == null);
                Assert.IsTrue(semaphore.AllocationState == Node.State.Allocated);
                // The track named in the entry must be Allocated in the same frame as the
                // semaphore, not later.
                Assert.IsTrue(connection.AllocationState == Node.State.Allocated);
                do
                {
                        yield return null;
                } while (!train.InSink);
                // The sink is looked up on the same connection the entry allocated, which ties the
                // final position to the route the entry set.
                Assert.IsTrue(train.OccupiedNodes.Single() == connection.EndPoints.OfType<Sink>().First());
                yield return null;
        }
        
        /// <summary>
        /// The reverse of the previous test: the route through 5:4 is set by hand before the train
        /// spawns, and an entry with SemaphoreState Free and no Connection should clear it on
        /// arrival at Coach Yard. The assertions require the semaphore to be Allocated on every
        /// frame before arrival, and both the semaphore and the track to be Free right after, even
        /// though the entry names no connection.
        /// </summary>
        [UnityTest]
        public IEnumerator StationArrivalTurnAutoSemaphoreRed()
        {
                SetupScene();

                GameController.GameBoard.ActivateAll();
                Assert.AreEqual(3, StationRepository.GetStationsCount());

                Station eastEnd = StationRepository.GetStationByName("East End");
                Station coachYard = StationRepository.GetStationByName("Coach Yard");
                
                ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0),RailroadDirection.East)
                        .WithStop(coachYard,1)
                        .WithPass(eastEnd,1)
                        .HavingLocomotive()
                        .HavingPassengerCars(2)
                        .Build();
                Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                        TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                        1, 2000, 400, 100);

                TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.StationArrival)
                {
                        SameStationVisitOrdinalNumber = 1,
                        Station = coachYard
                };
                contract.Automation.Add(automation);

                Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:5:4") as Semaphore;
                Connection connection = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
                // Same two nodes as the previous test, but only the semaphore is handed to the
                // entry; Connection is left null on purpose.
                AutoSemaphoreAutomationEntry entry = new AutoSemaphoreAutomationEntry(semaphore)
                {
                        SemaphoreState = Node.State.Free,
                        Connection = null
                };
                automation.Entries.Add(entry);
                // These two calls, semaphore first and connection second, set the route before any
                // train exists; the loop below requires the semaphore to be Allocated from its
                // first frame.
                GameController.NodeSelected(semaphore);
                GameController.ConnectionSelected(connection);
                
                while (!GameController.TrainController.Trains.Any())
                {
                        yield return new WaitForEndOfFrame();
                }
                Game.Train.Train train = GameController.TrainController.Trains.First();
                GameController.TimeController.TimeFaster();
                do
                {
                        // The inverse of the green tests: Allocated is required on every frame
                        // before arrival.
                        Assert.IsTrue(semaphore.AllocationState == Node.State.Allocated);
                        yield return null;
                } while (train.LastStation == null);
                // No wait for the sink follows; the test ends on the state seen in the first frame
                // after arrival.
                Assert.IsTrue(semaphore.AllocationState == Node.State.Free);
                Assert.IsTrue(connection.AllocationState == Node.State.Free);
                yield return null;
        }

        /// <summary>
        /// The only entry wraps a ChangeDirectionAction; the train must stay East on every frame
        /// before it reaches Coach Yard and be West on the first frame after, with no node state
        /// checked.
        /// </summary>
        [UnityTest]
        public IEnumerator StationArrivalTrainChangeDirection()
        {            
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station coachYard = StationRepository.GetStationByName("Coach Yard");
            
            ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0),RailroadDirection.East)
                                                .WithStop(coachYard,1)
                                                .WithPass(eastEnd,1)
                                                .HavingLocomotive()
                                                .HavingPassengerCars(2)
                                                .Build();
            Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                    1, 2000, 400, 100);

            TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.StationArrival)
            {
                SameStationVisitOrdinalNumber = 1,
                Station = coachYard
            };
            contract.Automation.Add(automation);

            // TrainChangeDirectionEntry is built from an action object rather than from a node,
            // unlike the other entry types in this class.
            var entry = new TrainChangeDirectionEntry(new ChangeDirectionAction());
            automation.Entries.Add(entry);
            
            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }
            Game.Train.Train train = GameController.TrainController.Trains.First();
            GameController.TimeController.TimeFaster();
            do
            {
                // The schedule started the train East, so any earlier flip fails here.
                Assert.IsTrue(train.Direction == RailroadDirection.East);
                yield return null;
            } while (train.LastStation == null);
            // The flip must be visible in the first frame where LastStation is set, with no frame
            // of slack.
            Assert.IsTrue(train.Direction == RailroadDirection.West);
            yield return null;
        }

        /// <summary>
        /// The trigger here is the train approaching semaphore 5:4 rather than a station, and the
        /// same semaphore is the entry's target. The test checks that 5:4 is still Free on every
        /// frame until the train records Coach Yard as its last station, then waits until the train
        /// is in a sink.
        /// </summary>
        [UnityTest]
        public IEnumerator ApproachSemaphore()
        {
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station coachYard = StationRepository.GetStationByName("Coach Yard");
            
            ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0),RailroadDirection.East)
                                                .WithStop(coachYard,1)
                                                .WithPass(eastEnd,1)
                                                .HavingLocomotive()
                                                .HavingPassengerCars(2)
                                                .Build();
            Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                    1, 2000, 400, 100);

            // The semaphore is fetched before the automation because it serves both as the trigger
            // and, below, as the entry's target.
            Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:5:4") as Semaphore;
            // AutoSemaphoreApproach takes a Semaphore; Station and SameStationVisitOrdinalNumber
            // are left unset.
            TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.AutoSemaphoreApproach)
            {
                Semaphore = semaphore
            };
            contract.Automation.Add(automation);

            Connection connection = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            AutoSemaphoreAutomationEntry entry = new AutoSemaphoreAutomationEntry(semaphore)
            {
                SemaphoreState = Node.State.Allocated,
                Connection = connection
            };
            automation.Entries.Add(entry);
            
            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }
            Game.Train.Train train = GameController.TrainController.Trains.First();
            GameController.TimeController.TimeFaster();
            do
            {
                Assert.IsTrue(semaphore.AllocationState == Node.State.Free);
                yield return null;
            } while (train.LastStation == null);
            // Reaching the sink ends the test; no node state is asserted after arrival.
            do
            {
                yield return null;
            } while (!train.InSink);
            yield return null;
        }

        /// <summary>
        /// Two eastbound contracts: Os 1000 stops at Coach Yard and passes Central, Os 2000 stops
        /// at East End and then Coach Yard. The automation sits on the first contract but fires
        /// when the other contract's train approaches semaphore 5:1, and its entry allocates
        /// semaphore 5:4 with the AutoBlock 9:4 node as connection.
        /// </summary>
        [UnityTest]
            public IEnumerator ApproachSemaphoreOther()
            {
                SetupScene();

                GameController.GameBoard.ActivateAll();
                Assert.AreEqual(3, StationRepository.GetStationsCount());

                // Central is needed here because Os 1000 passes it instead of East End.
                Station eastEnd = StationRepository.GetStationByName("East End");
                Station coachYard = StationRepository.GetStationByName("Coach Yard");
                Station central = StationRepository.GetStationByName("Central");
                ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000",
                            System.TimeSpan.FromHours(0),RailroadDirection.East)
                        .WithStop(coachYard,1)
                        .WithPass(central,1)
                        .HavingLocomotive()
                        .HavingPassengerCars(2)
                        .Build();
                Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                        TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                        1, 2000, 400, 100);
                // The fourth contract argument is 300 here against 200 for the first contract, the
                // only argument that differs between the two.
                ScheduledTrain otherScheduledTrain  = new ScheduledTrainBuilder("Os 2000",
                            System.TimeSpan.FromHours(0),RailroadDirection.East)
                        .WithStop(eastEnd,1)
                        .WithStop(coachYard,1)
                        .HavingLocomotive()
                        .HavingPassengerCars(2)
                        .Build();
                Contract otherContract = GameController.ContractController.CreateAcceptedContractFromSchedule(otherScheduledTrain,
                        TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 300, true, System.TimeSpan.FromHours(0),
                        1, 2000, 400, 100);

                Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:5:4") as Semaphore;
                // 5:1 is only the trigger; 5:4 is the node the entry changes and the one checked
                // at the end.
                Semaphore otherSemaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:5:1") as Semaphore;
                TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.OtherTrainAutoSemaphoreApproach)
                {
                        Semaphore = otherSemaphore,
                        OtherTrain = otherContract
                };
                contract.Automation.Add(automation);

                // The AutoBlock node is cast to Connection and used as the entry's connection, the
                // same way plain track nodes are used elsewhere.
                Connection connection = GameController.NodeRepository.GetNodeByName("Node:AutoBlock:9:4") as Connection;
                AutoSemaphoreAutomationEntry entry = new AutoSemaphoreAutomationEntry(semaphore)
                {
                        SemaphoreState = Node.State.Allocated,
                        Connection = connection
                };
                automation.Entries.Add(entry);
                
                // Waits until both trains exist; with two contracts a check for any train would
                // stop too early.
                while (GameController.TrainController.Trains.Count() < 2)
                {
                        yield return new WaitForEndOfFrame();
                }
                // Last() takes whichever train TrainController lists last; it is not matched by
                // contract, unlike the lookups in OtherTrainArrived and OtherTrainDeparted.
                Game.Train.Train train = GameController.TrainController.Trains.Last();
                GameController.TimeController.TimeFaster();
                // The loop ends on the first frame in which the train lists StopReason.Semaphore
                // among its stop reasons.
                do
                {
                        yield return null;
                } while (!train.StopReasons.Contains(StopReason.Semaphore));
                // One more end-of-frame wait follows the stop before the two nodes are read; both
                // must then be Allocated, and no further movement is awaited.
                yield return new WaitForEndOfFrame();
                Assert.IsTrue(semaphore.AllocationState == Node.State.Allocated); 
                Assert.IsTrue(connection.AllocationState == Node.State.Allocated); 
                yield return null;
            }
        
        /// <summary>
        /// Same layout as StationArrivalTurnSemaphoreGreen, but the trigger is departure from
        /// Central. The loop keeps polling while the train has no LastStation or has not yet left
        /// it, so 9:4 must stay Free through the whole stop at Central and be Allocated on the
        /// first frame after Departed becomes true.
        /// </summary>
        [UnityTest]
        public IEnumerator StationDepartureTurnSemaphoreGreen()
        {
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station central = StationRepository.GetStationByName("Central");
            
            ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0),RailroadDirection.West)
                                                .WithStop(central,1)
                                                .WithPass(eastEnd,1)
                                                .HavingLocomotive()
                                                .HavingPassengerCars(2)
                                                .Build();
            Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                    1, 2000, 400, 100);

            // StationDeparture is the only setup difference from the arrival test; the station,
            // ordinal and entries match.
            TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.StationDeparture)
            {
                SameStationVisitOrdinalNumber = 1,
                Station = central
            };
            contract.Automation.Add(automation);

            Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            ManualSemaphoreAutomationEntry semaphoreEntry =
                    new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            Connection connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            Connection connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            SwitchAutomationEntry switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
             switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);

            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }
            Game.Train.Train train = GameController.TrainController.Trains.First();
            GameController.TimeController.TimeFaster();
            do
            {
                Assert.IsTrue(semaphore.AllocationState == Node.State.Free);
                yield return null;
            } while (train.LastStation == null || !train.LastStation.Departed);
            Assert.IsTrue(semaphore.AllocationState == Node.State.Allocated);
            do
            {
                yield return null;
            } while (!train.InSink);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            Assert.IsTrue(train.OccupiedNodes.Single() == connection1.EndPoints.OfType<Sink>().First());
            yield return null;
        }

        /// <summary>
        /// The train passes Central without stopping while the automation is tied to arrival at
        /// Central, and semaphore 9:4 is allocated through ManualRoutingController before the train
        /// spawns. Only the end result is checked: the train must finish in the sink at the end of
        /// the named track.
        /// </summary>
        [UnityTest]
        public IEnumerator TrainStoppedTurnSemaphoreRed()
        {
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station central = StationRepository.GetStationByName("Central");
            
            // Both stations use WithPass here, unlike StationArrivalTurnSemaphoreGreen, which
            // stops at Central.
            ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0),RailroadDirection.West)
                                                .WithPass(central,1)
                                                .WithPass(eastEnd,1)
                                                .HavingLocomotive()
                                                .HavingPassengerCars(2)
                                                .Build();
            Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                    1, 2000, 400, 100);

            TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.StationArrival)
            {
                SameStationVisitOrdinalNumber = 1,
                Station = central
            };
            contract.Automation.Add(automation);

            Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            ManualSemaphoreAutomationEntry semaphoreEntry =
                    new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            // Allocating 9:4 here, before its entry is added, puts it in the state the entry asks
            // for before any train exists.
            GameController.ManualRoutingController.AllocateSemaphore(semaphore);
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            Connection connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            Connection connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            SwitchAutomationEntry switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
             switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);

            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }
            Game.Train.Train train = GameController.TrainController.Trains.First();
            GameController.TimeController.TimeFaster();
            do
            {
                yield return null;
            } while (!train.InSink);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            Assert.IsTrue(train.OccupiedNodes.Single() == connection1.EndPoints.OfType<Sink>().First());
            yield return null;
        }

        /// <summary>
        /// Semaphore 9:4 is switched to the Auto type while its entry stays a
        /// ManualSemaphoreAutomationEntry; the test waits for the train to stop and expects the
        /// first node it occupies to be the AutoBlock 9:4 connection.
        /// </summary>
        [UnityTest]
        public IEnumerator TrainStoppedUpgradedSemaphore()
        {
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station central = StationRepository.GetStationByName("Central");
            
            ScheduledTrain scheduledTrain  = new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0),RailroadDirection.West)
                                                .WithPass(central,1)
                                                .WithPass(eastEnd,1)
                                                .HavingLocomotive()
                                                .HavingPassengerCars(2)
                                                .Build();
            Contract contract = GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                    1, 2000, 400, 100);

            TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.StationArrival)
            {
                SameStationVisitOrdinalNumber = 1,
                Station = central
            };
            contract.Automation.Add(automation);

            ManualSemaphoreAutomationEntry semaphoreEntry =
                    new ManualSemaphoreAutomationEntry(
                            GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore)
                            {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphoreEntry = new ManualSemaphoreAutomationEntry(
                            GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore)
                            {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            var semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            // Refresh on BoardSemaphore follows the type change directly and comes before the
            // entry for this semaphore is created.
            semaphore.Type = Semaphore.SemaphoreType.Auto;
            semaphore.BoardSemaphore.Refresh();
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            Connection connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            Connection connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            SwitchAutomationEntry switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);

            while (!GameController.TrainController.Trains.Any())
            {
                yield return new WaitForEndOfFrame();
            }
            Game.Train.Train train = GameController.TrainController.Trains.First();
            GameController.TimeController.TimeFaster();
            // The condition is read only after a frame has passed; if CurrentSpeed is 0 at that
            // first check, the loop ends before the train has moved at all.
            do
            {
                yield return null;
            } while (train.CurrentSpeed > 0);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:AutoBlock:9:4") as Connection;
            // AreEqual takes the expected node first; OccupiedNodes.First() is the first node in
            // the train's list, which may hold several nodes at this point.
            Assert.AreEqual(connection1, train.OccupiedNodes.First());
            yield return null;
        }
        
        /// <summary>
        /// The first contract's westbound train passes Central and East End; the automation on it
        /// fires when the other contract's eastbound train arrives at Coach Yard on visit 1.
        /// Semaphore 9:4 must stay Free until the other train has a LastStation and be Allocated
        /// right after, and the first train must still finish in the sink of the named track.
        /// </summary>
        [UnityTest]
        public IEnumerator OtherTrainArrived()
        {
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station central = StationRepository.GetStationByName("Central");
            Station coachYard = StationRepository.GetStationByName("Coach Yard");
            ScheduledTrain scheduledTrain =
                    new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0), RailroadDirection.West)
                            .WithPass(central, 1)
                            .WithPass(eastEnd, 1)
                            .HavingLocomotive()
                            .HavingPassengerCars(2)
                            .Build();
            Contract contract =
                    GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                            TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                            1, 2000, 400, 100);
            
            // Os 2000 runs east and stops at Coach Yard and then East End, so Coach Yard is its
            // first stop.
            ScheduledTrain otherScheduledTrain  = new ScheduledTrainBuilder("Os 2000",
                            System.TimeSpan.FromHours(0),RailroadDirection.East)
                        .WithStop(coachYard,1)
                        .WithStop(eastEnd,1)
                        .HavingLocomotive()
                        .HavingPassengerCars(2)
                        .Build();
            Contract otherContract = GameController.ContractController.CreateAcceptedContractFromSchedule(otherScheduledTrain,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 300, true, System.TimeSpan.FromHours(0),
                    1, 2000, 400, 100);

            // OtherTrainStationArrival combines a Station and ordinal with the other contract in
            // OtherTrain.
            TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.OtherTrainStationArrival)
            {
                    SameStationVisitOrdinalNumber = 1,
                    Station = coachYard,
                    OtherTrain = otherContract
            };
            contract.Automation.Add(automation);

            Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            ManualSemaphoreAutomationEntry semaphoreEntry =
                            new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            Connection connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            Connection connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            SwitchAutomationEntry switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
             switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);

            // Both contracts must have produced a train before either can be looked up.
            while (GameController.TrainController.Trains.Count() < 2)
            {
                yield return new WaitForEndOfFrame();
            }

            // Trains are matched to contracts through Schedule.Contract; FirstOrDefault gives null
            // when none matches, which Assert.NotNull turns into a plain failure instead of a
            // later NullReferenceException.
            Game.Train.Train train =
                    GameController.TrainController.Trains.FirstOrDefault(value => value.Schedule.Contract.Equals(contract));
            Game.Train.Train otherTrain =
                    GameController.TrainController.Trains.FirstOrDefault(value => value.Schedule.Contract.Equals(otherContract));
            Assert.NotNull(train);
            Assert.NotNull(otherTrain);
            GameController.TimeController.TimeFaster();
            // The trigger is watched on otherTrain, while the sink check further down is made on
            // train.
            do
            {   
                Assert.IsTrue(semaphore.AllocationState == Node.State.Free);
                yield return null;
            } while (otherTrain.LastStation == null);
            Assert.IsTrue(semaphore.AllocationState == Node.State.Allocated);
            do
            {
                yield return null;
            } while (!train.InSink);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            Assert.IsTrue(train.OccupiedNodes.Single() == connection1.EndPoints.OfType<Sink>().First());
            yield return null;
        }
        
        /// <summary>
        /// Same as OtherTrainArrived except that the first contract's train stops at Central and
        /// the trigger is the other train's departure from Coach Yard; 9:4 must stay Free through
        /// the other train's stop and be Allocated on the first frame after Departed is set.
        /// </summary>
        [UnityTest]
        public IEnumerator OtherTrainDeparted()
        {        
            SetupScene();

            GameController.GameBoard.ActivateAll();
            Assert.AreEqual(3, StationRepository.GetStationsCount());

            Station eastEnd = StationRepository.GetStationByName("East End");
            Station central = StationRepository.GetStationByName("Central");
            Station coachYard = StationRepository.GetStationByName("Coach Yard");
            // WithStop at Central here, where OtherTrainArrived only passes it.
            ScheduledTrain scheduledTrain =
                    new ScheduledTrainBuilder("Os 1000", System.TimeSpan.FromHours(0), RailroadDirection.West)
                            .WithStop(central, 1)
                            .WithPass(eastEnd, 1)
                            .HavingLocomotive()
                            .HavingPassengerCars(2)
                            .Build();
            Contract contract =
                    GameController.ContractController.CreateAcceptedContractFromSchedule(scheduledTrain,
                            TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 200, true, System.TimeSpan.FromHours(0),
                            1, 2000, 400, 100);
            
            ScheduledTrain otherScheduledTrain  = new ScheduledTrainBuilder("Os 2000",
                            System.TimeSpan.FromHours(0),RailroadDirection.East)
                        .WithStop(coachYard,1)
                        .WithStop(eastEnd,1)
                        .HavingLocomotive()
                        .HavingPassengerCars(2)
                        .Build();
            Contract otherContract = GameController.ContractController.CreateAcceptedContractFromSchedule(otherScheduledTrain,
                    TrainType.COMMUTER, ReuseMode.ARRIVE_EXIT, 300, true, System.TimeSpan.FromHours(0),
                    1, 2000, 400, 100);
            
            // OtherTrainStationDeparture keeps the same Station, ordinal and OtherTrain as the
            // arrival variant.
            TrainAutomation automation = new TrainAutomation(TrainAutomation.AutomationType.OtherTrainStationDeparture)
            {
                    SameStationVisitOrdinalNumber = 1,
                    Station = coachYard,
                    OtherTrain = otherContract
            };
            contract.Automation.Add(automation);

            Semaphore semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:14:4") as Semaphore;
            ManualSemaphoreAutomationEntry semaphoreEntry =
                            new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:16:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            semaphore = GameController.NodeRepository.GetNodeByName("Node:Semaphore:9:4") as Semaphore;
            semaphoreEntry = new ManualSemaphoreAutomationEntry(semaphore) {State = Node.State.Allocated};
            automation.Entries.Add(semaphoreEntry);

            Connection connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:8,4-9,4") as Connection;
            Connection connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
            SwitchAutomationEntry switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:8:4") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:4:5,1-7,3") as Connection;
            connection2 = GameController.NodeRepository.GetNodeByName("Node:Track:2:7,3-8,4") as Connection;
             switchEntry = new SwitchAutomationEntry(GameController.NodeRepository.GetNodeByName("Node:Switch:7:3") as Switch)
            {
                Connected = new Connection[] { connection1, connection2}
            };
            automation.Entries.Add(switchEntry);

            while (GameController.TrainController.Trains.Count() < 2)
            {
                yield return new WaitForEndOfFrame();
            }

            Game.Train.Train train =
                    GameController.TrainController.Trains.FirstOrDefault(value => value.Schedule.Contract.Equals(contract));
            Game.Train.Train otherTrain =
                    GameController.TrainController.Trains.FirstOrDefault(value => value.Schedule.Contract.Equals(otherContract));
            Assert.NotNull(train);
            Assert.NotNull(otherTrain);
            GameController.TimeController.TimeFaster();
            do
            {   
                Assert.IsTrue(semaphore.AllocationState == Node.State.Free);
                yield return null;
            } while (otherTrain.LastStation == null || !otherTrain.LastStation.Departed);
            Assert.IsTrue(semaphore.AllocationState == Node.State.Allocated);
            do
            {
                yield return null;
            } while (!train.InSink);
            connection1 = GameController.NodeRepository.GetNodeByName("Node:Track:2:0,1-5,1") as Connection;
            Assert.IsTrue(train.OccupiedNodes.Single() == connection1.EndPoints.OfType<Sink>().First());
            yield return null;
        }
    }
}
