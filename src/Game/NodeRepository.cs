/*
 * Keeps railroad nodes in a dictionary keyed by their unique name. Adding a duplicate name or
 * removing a missing one throws. Clear destroys every node object and resets the static NodeNum.
 * SavedNodeRepository saves node references and later applies them to nodes with the same names in
 * a rebuilt board, relinking switches and refreshing board visuals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;

namespace Game
{
    public class NodeRepository
    {
        /// <summary>
        /// Static, so it is shared by all repositories. Clear resets it to 0.
        /// </summary>
        public static int NodeNum = 0;
        
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        
        public Node GetNodeByName(string nodeName)
        {
            // Returns null for names that are not registered.
            return !nodes.ContainsKey(nodeName) ? null : nodes[nodeName];
        }

        public void AddNode(Node node)
        {
            if (nodes.ContainsKey(node.Name))
            {
                throw new ArgumentException("Node: " + node.Name + " is already in node repository");
            }
            
            nodes.Add(node.Name, node);
        }
        
        public void RemoveNode(Node node)
        {
            if (!nodes.ContainsKey(node.Name))
            {
                throw new ArgumentException("Node: " + node.Name + " not found in node repository");
            } 
            
            nodes.Remove(node.Name);
        }

        public void Clear()
        {
            nodes.ForEach((pair) =>
            {
                // Each node is a Unity object, and Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(pair.Value);
            });
            
            nodes.Clear();
            NodeNum = 0;
        }

        public List<Node> GetNodes()
        {
            // Returns a new list, so callers can change the repository while looping over the
            // result.
            return nodes.Values.ToList();
        }

        [Serializable]
        public class SavedNodeRepository
        {
            private readonly List<SavedNodeReference> nodes;
            
            public SavedNodeRepository(NodeRepository nodeRepository)
            {
                nodes = nodeRepository.nodes.Values.Select(
                    node => new SavedNodeReference(node)).ToList();
            }
            

            /// <summary>
            /// Saved nodes with no matching name in the loaded board are skipped after a log
            /// message.
            /// </summary>
            public void Load(NodeRepository nodeRepository)
            {
                nodes.ForEach(savedNode =>
                {
                    var node = GetSavedNode(nodeRepository, savedNode.Name);
                    
                    if (node == null)
                    {
                        return;
                    }

                    savedNode.Load(node);

                    // A switch is relinked to its two saved neighbours. A name that is missing or
                    // not a Connection passes null.
                    if (node is Switch switchNode && savedNode.Connected != null)
                    {
                        switchNode.SetConnected(
                            GetSavedNode(nodeRepository, savedNode.Connected[0]) as Connection,
                            GetSavedNode(nodeRepository, savedNode.Connected[1]) as Connection);
                    }
                        
                    // Board visuals are refreshed only for nodes that have a board node.
                    if (node.GetBoardNode() != null)
                    {
                        node.GetBoardNode().Refresh();
                    }
                });
            }
            
            private Node GetSavedNode(NodeRepository nodeRepository, string name)
            {
                var node = nodeRepository.GetNodeByName(name);
                if (node == null)
                {
                    Debug.Log("Saved node not found in loaded board: " + name);
                    return null;
                }

                return node;
            }
        }
    }
}
