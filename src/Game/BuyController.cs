/*
 * Runs the buy mode, where the player either upgrades connections or buys station platforms,
 * depending on typeToBuy. Awake creates the Upgrades and Buying helpers, and the display and
 * purchase calls are routed to one of them. The set of bought stations lives in Buying.
 * SavedBuyController stores it as station references and puts it back on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Railroad;
using Game.Score;
using UnityEngine;
using UnityEngine.Events;
namespace Game
{
    public class BuyController : MonoBehaviour {
        public GameBoard GameBoard;
        public CryptoCurrencyWallet CryptoCurrencyWallet;
        public ResearchController ResearchController;

        private Upgrades upgrades;
        private Buying buying;

        /// <summary>
        /// Reads and writes Buying's set, so it is only usable after Awake has created buying.
        /// </summary>
        private HashSet<Station> BoughtStations {
            get => buying.boughtStations;
            set => buying.boughtStations = value;
        }

        /// <summary>
        /// Connection upgrades are the mode shown until SetTypeToBuy changes it.
        /// </summary>
        private TypeToBuy typeToBuy = TypeToBuy.ConnectionUpgrade;

        public enum TypeToBuy {
            ConnectionUpgrade,
            Platform
        }
        
        [Serializable]
        public class SavedBuyController {
            private readonly List<SavedStationReference> boughtStations;

            /// <summary>
            /// Takes a snapshot of the stations as saved references when the save is made.
            /// </summary>
            public SavedBuyController(BuyController buyController) {
                boughtStations = buyController.BoughtStations
                    .Select(station => new SavedStationReference(station)).ToList();
            }

            public void Load(BuyController buyController) {
                // Replaces the whole set. Stations that load to the same value collapse into one.
                buyController.BoughtStations =
                    new HashSet<Station>(boughtStations.Select(saved => saved.Load()));
            }
        }

        private void Awake() {
            upgrades = new Upgrades(this);
            buying = new Buying(this);
        }

        public void SwitchToBuyMode() {
            // Switch boards are hidden in both modes, but semaphore boards only for connection
            // upgrades.
            GameController.NodeRepository.GetNodes().OfType<Switch>().ForEach(switchNode => switchNode.BoardSwitch.Hide());
            if (typeToBuy is TypeToBuy.Platform) {
                buying.DisplayPlatformsForBuying();
            }

            if (typeToBuy is TypeToBuy.ConnectionUpgrade) {
                upgrades.DisplayConnectionsForUpgrade();
                GameController.NodeRepository.GetNodes().OfType<Semaphore>().ForEach(semaphore => semaphore.BoardSemaphore.Hide());
            }
        }
        
        public void SwitchFromBuyMode() {
            GameController.NodeRepository.GetNodes().ForEach(node => {
                if (node.GetBoardNode() != null) {
                    node.GetBoardNode().Deselect();
                }
            });
            buying.DisableSigns();
        }

        public void BuyNode(Node node, bool performCheck = true) {
            if (typeToBuy is TypeToBuy.ConnectionUpgrade) {
                // performCheck is passed through unchanged to whichever helper handles the current
                // mode.
                upgrades.UpgradeNode(node, performCheck);
            } else {
                buying.BuyNode(node, performCheck);
            }
        }

        public void SetTypeToBuy(TypeToBuy typeToBuy) {
            // The old mode's display is cleared before typeToBuy changes, so its visuals do not
            // remain under the new mode.
            SwitchFromBuyMode();
            this.typeToBuy = typeToBuy;
            SwitchToBuyMode();
        }

        /// <summary>
        /// trackNr indexes the station's Tracks. The purchase skips the check and goes through
        /// BuyNode, so it follows whatever typeToBuy is currently set.
        /// </summary>
        public Track BuyStationTrack(string stationName, int trackNr) {
            var track = GameController
                .StationRepository.GetStationByName(stationName)
                .Tracks[trackNr];
            BuyNode(track, false);
            return track;

        }
    }
}
