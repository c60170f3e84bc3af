/*
 * A serializable record of a node by name, holding its activity, usage count, track speed index
 * and the names of a switch's two connected nodes. Load writes these settings onto a rebuilt node,
 * and GetNode finds the live node by name through the node repository.
 */
using System;

namespace Game.Railroad
{
    [Serializable]
    public class SavedNodeReference
    {
        public readonly string Name;
        public readonly string[] Connected;
        private readonly bool active;
        private readonly int maxSpeedIdx;
        private readonly int usageCount;

        public SavedNodeReference(Node node)
        {
            Name = node.Name;
            active = node.Active;
            if (node is Track track)
            {
                // Stays zero for nodes that are not tracks.
                maxSpeedIdx = track.MaxSpeedIdx;
            }

            // Names are stored only when both switch connections are set; otherwise Connected
            // stays null.
            if (node is Switch switchNode && switchNode.Connected[0] != null && switchNode.Connected[1] != null)
            {
                Connected = new string[2];
                Connected[0] = switchNode.Connected[0].Name;
                Connected[1] = switchNode.Connected[1].Name;
            }

            usageCount = node.UsageCount;
        }

        public void Load(Node newNode)
        {
            // Setting Active can run the node's Activate hook when the node turns on.
            newNode.Active = active;
            if (newNode is Track track)
            {
                track.MaxSpeedIdx = maxSpeedIdx;
            }

            newNode.UsageCount = usageCount;
        }

        public Node GetNode()
        {
            return GameController.NodeRepository.GetNodeByName(Name);
        }
    }
}
