/*
 * Lets the player raise the speed of active connections. DisplayConnectionsForUpgrade labels each
 * active connection with its current speed and the outcome of ConnectionUpgradabilityCheck.
 * UpgradeNode applies an upgrade and then relabels the board. Research levels and money come from
 * the owning BuyController.
 */
using Game.Board;
using Game.Railroad;
using Game.Score;
using System;
using System.Linq;

namespace Game
{
    class Upgrades
    {
        BuyController parent;

        public Upgrades(BuyController parent)
        {
            this.parent = parent;
        }

        public void DisplayConnectionsForUpgrade()
        {
            // Only active connections are labelled, and their speed is rounded to whole kmph.
            GameController.NodeRepository.GetNodes().Where(node => node.Active).OfType<Connection>().ForEach(connection =>
            {
                var speedLabel = $"{connection.MaxSpeedKmph:0} kmph";
                connection.BoardConnection.DisplayPossibleUpgrade(speedLabel, ConnectionUpgradeDetailLabel(connection));
            });
        }



        enum ConnectionUpgradability
        {
            OK,
            NOK_MAX_SPEED_REACHED,
            NOK_SPEED_NOT_RESEARCHED,
            NOK_INSUFFICIENT_FUNDS
        }

        /// <summary>
        /// Checks in this order: whether another speed step exists, whether research reaches the
        /// next step in Connection.Speeds, then money against the upgrade price. The next index is
        /// read only after Upgradable passes. Example: with MaxSpeedIdx 1 the next speed is
        /// Speeds[2], and if the researched track speed is lower the result is
        /// NOK_SPEED_NOT_RESEARCHED.
        /// </summary>
        private ConnectionUpgradability ConnectionUpgradabilityCheck(Connection connection)
        {
            if (!connection.Upgradable)
            {
                return ConnectionUpgradability.NOK_MAX_SPEED_REACHED;
            }

            var researchedMaxSpeed = parent.ResearchController.ResearchedValue(ResearchController.Research.TrackSpeed);
            var newConnectionSpeed = Connection.Speeds[connection.MaxSpeedIdx + 1];

            if (researchedMaxSpeed < newConnectionSpeed)
            {
                return ConnectionUpgradability.NOK_SPEED_NOT_RESEARCHED;
            }

            var buyPrice = CryptoCurrencyWallet.ConnectionUpgradePrice(connection);

            if (parent.CryptoCurrencyWallet.MoneyAmount < buyPrice)
            {
                return ConnectionUpgradability.NOK_INSUFFICIENT_FUNDS;
            }

            return ConnectionUpgradability.OK;
        }

        /// <summary>
        /// A connection already at its top speed gets a null detail label.
        /// </summary>
        private string ConnectionUpgradeDetailLabel(Connection connection)
        {
            var ability = ConnectionUpgradabilityCheck(connection);
            switch (ability)
            {
                case ConnectionUpgradability.OK:
                    var upgradeSpeed = Connection.Speeds[connection.MaxSpeedIdx + 1];
                    return $"-> {upgradeSpeed:0} kmph";
                case ConnectionUpgradability.NOK_MAX_SPEED_REACHED:
                    return null;
                case ConnectionUpgradability.NOK_SPEED_NOT_RESEARCHED:
                    return "Not researched";
                case ConnectionUpgradability.NOK_INSUFFICIENT_FUNDS:
                    return "Insufficient funds";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Non-connections and inactive connections are ignored. UpgradeConnection runs the check
        /// again, so a connection that fails it is not upgraded even when performCheck is false.
        /// </summary>
        public void UpgradeNode(Node node, bool performCheck)
        {
            var connection = node as Connection;
            if (performCheck && connection != null && ConnectionUpgradabilityCheck(connection) != ConnectionUpgradability.OK)
            {
                return;
            }

            if (connection != null && connection.Active)
            {
                UpgradeConnection(connection);
            }
        }

        /// <summary>
        /// After the speed changes, all active connections are relabelled, because the new speed
        /// changes both this connection's label and its next step.
        /// </summary>
        private void UpgradeConnection(Connection connection)
        {
            if (ConnectionUpgradabilityCheck(connection) != ConnectionUpgradability.OK)
            {
                return;
            }
            connection.UpgradeSpeed();
            DisplayConnectionsForUpgrade();
        }
    }
}
