/*
 * Manages buying on the railroad board by keeping the set of bought stations and deciding, for
 * each connection, whether it can be bought. DisplayPlatformsForBuying walks every Connection in
 * the static node repository and classifies it with ConnectionBuyingAbilityCheck. Reachable
 * connections get a price, a detail label, endpoint hints and a station sign, and the rest are
 * deselected. BuyNode runs the same check, pays through the wallet in BuyStationTrack or
 * BuyAutoBlock, activates the connection and its endpoints, and then redraws the board.
 * boughtStations and possibleSigns are shared by all of these steps, and every redraw first
 * switches off the signs enabled by the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Score;
using UnityEngine;

namespace Game
{
    class Buying
    {
        /// <summary>
        /// Owning controller, which gives access to the station topology, the research levels and
        /// the wallet used for pricing and payment.
        /// </summary>
        readonly BuyController parent;

        /// <summary>
        /// Stations whose track has been bought. Its Count sets both the next station price and the
        /// research limit, and its members decide which neighbouring stations and auto blocks are
        /// in reach.
        /// </summary>
        public HashSet<Station> boughtStations = new HashSet<Station>();

        /// <summary>
        /// Station signs this class switched on as buy hints, kept so they can be switched off on
        /// the next refresh or by DisableSigns.
        /// </summary>
        readonly List<StationSign> possibleSigns = new List<StationSign>();

        public Buying(BuyController parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Rebuilds every connection's buy display from scratch, so earlier hints never linger. All
        /// previously enabled signs are turned off first, then each connection is shown or
        /// deselected according to its current outcome.
        /// </summary>
        public void DisplayPlatformsForBuying()
        {
            possibleSigns.ForEach(sign => sign.SignEnabled = false);
            possibleSigns.Clear();
            GameController.NodeRepository.GetNodes().OfType<Connection>().ForEach(connection =>
            {
                var ability = ConnectionBuyingAbilityCheck(connection);
                switch (ability)
                {
                    case ConnectionBuyingAbility.OK:
                    // Connections that are in reach but blocked by research or money still show
                    // their price, with a detail label that explains the block.
                    case ConnectionBuyingAbility.NOK_EXCEEDS_RESEARCHED_STATION_COUNT:
                    case ConnectionBuyingAbility.NOK_INSUFFICIENT_FUNDS:
                        var buyPrice = $"${ConnectionBuyPrice(connection),0}";
                        connection.BoardConnection.DisplayBuyingPossible(buyPrice, ConnectionBuyingDetailLabel(connection));
                        PossibleToBuyEndpoints(connection);
                        var track = connection as Track;
                        // The SignEnabled check stops a sign that is already on from being
                        // recorded twice within one refresh.
                        if (track != null && track.Station != null && track.Station.StationSign != null && !track.Station.StationSign.SignEnabled)
                        {
                            track.Station.StationSign.SignEnabled = true;
                            possibleSigns.Add(track.Station.StationSign);
                        }
                        break;
                    case ConnectionBuyingAbility.NOK_NULL:
                    case ConnectionBuyingAbility.NOK_ALREADY_BOUGHT:
                    case ConnectionBuyingAbility.NOK_OUTSIDE_NEIGHBOURS:
                        connection.GetBoardNode().Deselect();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();

                }
            });
        }

        static void PossibleToBuyEndpoints(Connection connection)
        {
            connection.EndPoints.Where(point => point != null && point.GetBoardNode() != null).ForEach(point => point.GetBoardNode().PossibleToBuy());
        }

        /// <summary>
        /// Outcome of the buy check. The first failing rule wins, so the order of checks in
        /// ConnectionBuyingAbilityCheck decides which reason is reported.
        /// </summary>
        enum ConnectionBuyingAbility
        {
            OK,
            NOK_NULL,
            NOK_ALREADY_BOUGHT,
            NOK_OUTSIDE_NEIGHBOURS,
            NOK_EXCEEDS_RESEARCHED_STATION_COUNT,
            NOK_INSUFFICIENT_FUNDS
        }

        /// <summary>
        /// Applies the rules in this order: null or station-less track, already active, outside the
        /// bought network, station-count research limit, then funds. Example: with StationCount
        /// research at 3 and three stations bought, an unbought station next to them gives
        /// NOK_EXCEEDS_RESEARCHED_STATION_COUNT even when the money would suffice.
        /// </summary>
        private ConnectionBuyingAbility ConnectionBuyingAbilityCheck(Connection connection)
        {
            if (connection == null)
            {
                return ConnectionBuyingAbility.NOK_NULL;
            }

            if (connection.Active)
            {
                return ConnectionBuyingAbility.NOK_ALREADY_BOUGHT;
            }

            if (connection is Track track && track != null)
            {
                if (track.Station == null)
                {
                    return ConnectionBuyingAbility.NOK_NULL;
                }

                var stationNeighbours = parent.GameBoard.StationsTopology.Neighbours(track.Station);
                // A station is in reach if it is bought itself or if any of its topology
                // neighbours is bought.
                if (!boughtStations.Contains(track.Station) && !stationNeighbours.Intersect(boughtStations).Any())
                {
                    return ConnectionBuyingAbility.NOK_OUTSIDE_NEIGHBOURS;
                }

                // Only a new station counts against the limit, and it is refused once the bought
                // count reaches the researched value.
                if (!boughtStations.Contains(track.Station) && parent.ResearchController.ResearchedValue(ResearchController.Research.StationCount) <= boughtStations.Count)
                {
                    return ConnectionBuyingAbility.NOK_EXCEEDS_RESEARCHED_STATION_COUNT;
                }
            }

            // An auto block is in reach only if the topology lists it among the connections next
            // to some bought station.
            if (connection is AutoBlock autoBlock && autoBlock != null &&
                !boughtStations.SelectMany(station => parent.GameBoard.StationsTopology.NeighboursConnectionValues(station)).ToList()
                    .Contains(autoBlock))
            {
                return ConnectionBuyingAbility.NOK_OUTSIDE_NEIGHBOURS;
            }

            // Only station tracks and auto blocks have a price, so any other connection type that
            // reaches this point makes ConnectionBuyPrice throw.
            var buyPrice = ConnectionBuyPrice(connection);

            if (parent.CryptoCurrencyWallet.MoneyAmount < buyPrice)
            {
                return ConnectionBuyingAbility.NOK_INSUFFICIENT_FUNDS;
            }

            return ConnectionBuyingAbility.OK;
        }

        /// <summary>
        /// Station tracks are priced by how many stations are already bought, so each purchase
        /// changes the price of the next one. Auto blocks are priced per connection.
        /// </summary>
        private int ConnectionBuyPrice(Connection connection)
        {
            if (connection is Track track && track != null && track.Station != null)
            {
                return CryptoCurrencyWallet.NextStationCost(boughtStations.Count);
            }

            if (connection is AutoBlock)
            {
                return CryptoCurrencyWallet.ConnectionBuyPrice(connection);
            }

            throw new ArgumentException("neither station track nor autoblock: " + connection);
        }

        /// <summary>
        /// Runs the whole buy check again to pick the label. NOK_NULL and NOK_OUTSIDE_NEIGHBOURS
        /// fall to the default and throw, and DisplayPlatformsForBuying avoids that by calling this
        /// only for the three outcomes it shows.
        /// </summary>
        private string ConnectionBuyingDetailLabel(Connection connection)
        {
            switch (ConnectionBuyingAbilityCheck(connection))
            {
                case ConnectionBuyingAbility.OK:
                    return $"Buy for ${ConnectionBuyPrice(connection):0}";
                case ConnectionBuyingAbility.NOK_ALREADY_BOUGHT:
                    return null;
                case ConnectionBuyingAbility.NOK_EXCEEDS_RESEARCHED_STATION_COUNT:
                    return "Not researched";
                case ConnectionBuyingAbility.NOK_INSUFFICIENT_FUNDS:
                    return "Insufficient funds";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// With performCheck false the buy rules are skipped, but the node must still be an
        /// inactive station track or auto block, and the wallet can still refuse. The board is
        /// redrawn afterwards whether or not anything was bought.
        /// </summary>
        public void BuyNode(Node node, bool performCheck)
        {
            var connection = node as Connection;
            if (performCheck && ConnectionBuyingAbilityCheck(connection) != ConnectionBuyingAbility.OK)
            {
                return;
            }

            if (node is Track track && track != null && !track.Active && track.Station != null)
            {
                BuyStationTrack(track);
            }

            if (node is AutoBlock autoBlock && autoBlock != null && !autoBlock.Active)
            {
                BuyAutoBlock(autoBlock);
            }
            DisplayPlatformsForBuying();
        }

        void BuyAutoBlock(AutoBlock autoBlock)
        {
            // The wallet decides whether payment succeeds, and on refusal nothing on the board
            // changes.
            if (!parent.CryptoCurrencyWallet.BuyAutoBlock(autoBlock))
            {
                return;
            }
            autoBlock.Active = true;
            DeselectEndpoints(autoBlock);
            ActivateEndpoints(autoBlock);
        }

        void BuyStationTrack(Track track)
        {
            // Pays using the count from before this station is added, which matches the price
            // shown by ConnectionBuyPrice.
            if (!parent.CryptoCurrencyWallet.BuyStation(boughtStations.Count))
            {
                return;
            }
            track.Active = true;
            // Removing the sign from the list keeps the bought station's sign switched on, because
            // a refresh only switches off the signs that are listed.
            possibleSigns.Remove(track.Station.StationSign);
            boughtStations.Add(track.Station);
            // Endpoint hints are cleared and the endpoints activated, so the new connection is
            // usable and no longer offered for sale.
            DeselectEndpoints(track);
            ActivateEndpoints(track);
        }

        static void DeselectEndpoints(Connection connection)
        {
            connection.EndPoints.Where(point => point != null && point.GetBoardNode() != null).ForEach(point => point.GetBoardNode().Deselect());
        }

        /// <summary>
        /// Only null endpoints are skipped here, so an endpoint without a board node is still
        /// activated.
        /// </summary>
        static void ActivateEndpoints(Connection connection)
        {
            connection.EndPoints.Where(point => point != null).ForEach(point => point.Active = true);
        }

        /// <summary>
        /// Switches off the hint signs without redrawing any connections. Signs of bought stations
        /// were taken off the list and stay on.
        /// </summary>
        public void DisableSigns()
        {
            possibleSigns.ForEach(sign => sign.SignEnabled = false);
            possibleSigns.Clear();
        }
    }
}
