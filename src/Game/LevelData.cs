/*
 * Parses a text level resource into a character grid, station builders and a station topology
 * graph. Lines up to the first "+++" form the grid. Lines after it are station definitions, and
 * lines after a second "+++" are topology links. The grid rows are then stored bottom-up and each
 * one is padded to the widest row, so the grid can be read as a rectangle through CharAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Game.Contract;
using Game.Railroad;
using Game.Topology;
using UnityEngine;

namespace Game
{
    public class LevelData
    {
        /// <summary>
        /// After normalization every row has MaxColumns entries. Padded cells hold '\0', not a
        /// space.
        /// </summary>
        public readonly char[][] Level;
        public readonly Dictionary<char, StationBuilder> StationMap;
        public readonly TopologyGraph<char, char> StationsTopology;
        public readonly int LevelRows;
        public readonly int MaxColumns;

        private LevelData(char[][] level, Dictionary<char, StationBuilder> stationMap, TopologyGraph<char, char> stationsTopology, int levelRows, int maxColumns)
        {
            Level = level;
            StationMap = stationMap;
            StationsTopology = stationsTopology;
            LevelRows = levelRows;
            MaxColumns = maxColumns;
        }
        
        public static LevelData LoadLevelResource(string levelName)
        {
            Debug.Log("Loading level: " + levelName);
            // Loads a TextAsset from Resources by name and throws when none is found.
            TextAsset contents = Resources.Load<TextAsset>(levelName);
            if (contents == null)
            {
                throw new Exception("LevelInstance data not found.");
            }

            // The text is split only on '\n', so a trailing '\r' from CRLF files stays at the end
            // of each row and counts toward its width.
            string[] allRows = contents.text.Split('\n');
            int rows = allRows.Length;
            // Sized for every line in the file, but only the grid lines are filled in.
            char[][] level = new char[rows][];
            int maximalColumns = 0;
            
            var stationMap = new Dictionary<char, StationBuilder>();
            bool parsingComponents = false;
            bool parsingTopology = false;
            var stationsTopology = new TopologyGraph<char, char>(null);

            var rowsRead = 0;
            for (var i = 0; i < rows; i++)
            {
                // The first "+++" ends the grid. Any later "+++" line switches to topology
                // parsing.
                if (allRows[i].StartsWith("+++") && !parsingComponents)
                {
                    parsingComponents = true;
                    continue;
                }

                if (allRows[i].StartsWith("+++") & parsingComponents)
                {
                    parsingTopology = true;
                    continue;
                }
                
                var thisLineRef = allRows[i];
                if (!parsingComponents)
                {
                    rowsRead = i;

                    level[i] = thisLineRef.ToCharArray();
                    if (level[i].Length > maximalColumns)
                    {
                        maximalColumns = level[i].Length;
                    }
                    continue;
                }

                if (!parsingTopology)
                {
                    // The line is split on '=' and '|'. Two parts are a ref and a name. Four parts
                    // add a border part and a weight part. Any other count skips the line.
                    var partsOfComponent = thisLineRef.Split('=', '|');
                    if (partsOfComponent.Length != 2 && partsOfComponent.Length != 4)
                    {
                        continue;
                    }
                    
                    // Convert.ToChar throws unless the trimmed ref is exactly one character.
                    var stationBuilder = StationBuilder.Create(
                        partsOfComponent[1].TrimFull(),
                        Convert.ToChar(partsOfComponent[0].TrimFull())
                    );
                    if (partsOfComponent.Length == 4)
                    {
                        // The border part needs exactly two space-separated tokens. The first goes
                        // to BeingBorder and the second names a station ref.
                        var bordersTo =  Regex.Split(partsOfComponent[2].TrimFull(), " +");
                        if (bordersTo.Length != 2)
                        {
                            // A malformed border part drops the whole station, not just its border
                            // data.
                            continue;
                        }

                        var borderTo = Convert.ToChar(bordersTo[1].TrimFull());
                        // The coach yard ref is set only if that station appeared on an earlier
                        // line, so definition order matters.
                        if (stationMap.ContainsKey(borderTo))
                        {
                            stationBuilder.ClosestCoachYardRef = borderTo;
                        }
                        
                        // The four weights are read in the order freight, IC, regional, commuter.
                        var trainProbabilityParts = Regex.Split(partsOfComponent[3].TrimFull(), " +");
                        if (trainProbabilityParts.Length != 4)
                        {
                            continue;
                        }
                        stationBuilder.BeingBorder(bordersTo[0])
                            .AddWeight(TrainType.FREIGHT, trainProbabilityParts[0])
                            .AddWeight(TrainType.IC, trainProbabilityParts[1])
                            .AddWeight(TrainType.REG, trainProbabilityParts[2])
                            .AddWeight(TrainType.COMMUTER, trainProbabilityParts[3]);
                    }
                    // Dictionary.Add throws if the same ref is defined twice.
                    stationMap.Add(Convert.ToChar(partsOfComponent[0].TrimFull()), stationBuilder);
                } else
                {
                    // A topology line has the form "from to distance type [list]", with tokens
                    // separated by spaces.
                    String[] parts = Regex.Split(allRows[i].TrimFull(), " +");
                    // Blank lines split into a single part and are skipped quietly.
                    if (parts.Length <= 1)
                    {
                        continue;
                    }
                    
                    if (parts.Length != 5 && parts.Length != 4)
                    {
                        Debug.LogWarning("Cannot parse distance matrix from: " + String.Join(", ", parts));
                        continue;
                    }

                    // Only the first character of each ref and type token is used. int.Parse
                    // throws if the distance is not an integer.
                    var fromRef = parts[0][0];
                    var toRef = parts[1][0];
                    var distance = int.Parse(parts[2]);
                    var connType = parts[3][0];
                    // The optional fifth token is a comma-separated list, and only the first
                    // character of each item is kept.
                    var exactToConnect = parts.Length == 5 ? parts[4].Split(',') : new string[]{};
                    var exactToConnectList = exactToConnect.Select(s => s[0]).ToList();
                    
                    stationsTopology.CreateNodeIfAbsent(fromRef);
                    stationsTopology.CreateNodeIfAbsent(toRef);

                    // 'S' passes East then West to AddConnection, 'E' passes East twice and 'W'
                    // passes West twice. Any other type letter still creates both nodes but adds
                    // no connection.
                    switch (connType)
                    {
                        case 'S':
                            stationsTopology.NodesIdx[fromRef].AddConnection(stationsTopology.NodesIdx[toRef],
                                RailroadDirection.East, RailroadDirection.West, distance, exactToConnectList);
                            break;
                        case 'E':
                            stationsTopology.NodesIdx[fromRef].AddConnection(stationsTopology.NodesIdx[toRef],
                                RailroadDirection.East, RailroadDirection.East, distance, exactToConnectList);
                            break;
                        case 'W':
                            stationsTopology.NodesIdx[fromRef].AddConnection(stationsTopology.NodesIdx[toRef],
                                RailroadDirection.West, RailroadDirection.West, distance, exactToConnectList);
                            break;
                    }
                }
            }

            rowsRead += 1;
    
            // Rows are reversed, so row 0 is the last grid line. With 3 rows, normalized[0] is
            // level[2] and normalized[2] is level[0].
            var normalized = new char[rowsRead][];
            for (var i = 0; i < rowsRead; i++)
            {
                normalized[i] = new char[maximalColumns];
                Array.Copy(level[rowsRead - i - 1], normalized[i], level[rowsRead - i - 1].Length);   
            }

            level = normalized;
            
            return new LevelData(level, stationMap, stationsTopology, rowsRead, maximalColumns);
        }

        /// <summary>
        /// Returns a space past the end of either dimension. Indices must be non-negative.
        /// </summary>
        public char CharAt(int rowIdx, int columnIdx)
        {
            if (Level.Length <= rowIdx)
            {
                return ' ';
            }

            var row = Level[rowIdx];
            if (row.Length <= columnIdx)
            {
                return ' ';
            }

            return row[columnIdx];
        }
    }
}
