/*
 * SavedGameGrid stores the grid size and one SavedGridCell per cell, in a class marked
 * Serializable. Load keeps the existing cell objects when the dimensions match. Otherwise it
 * builds a new jagged array and instantiates one cell per saved entry at that entry's row and
 * column. Each saved cell then restores its own cell, and borders are refreshed in a final pass.
 */
using System.Linq;

namespace Game.Board.Build
{
    using System.Collections.Generic;
    using UnityEngine;

    public partial class GameGrid
    {
        [System.Serializable]
        public class SavedGameGrid
        {
            private readonly int rows;
            private readonly int columns;
            /// <summary>
            /// A set keeps no order, so each entry carries its own row and column.
            /// </summary>
            private readonly HashSet<GridCell.SavedGridCell> cells;

            public SavedGameGrid(GameGrid gameGrid)
            {
                cells = new HashSet<GridCell.SavedGridCell>();
                rows = gameGrid.cells.Length;
                foreach (var row in gameGrid.cells)
                {
                    // Each row overwrites columns, so the width of the last row is the one stored;
                    // LoadLevel makes every row the same width.
                    columns = row.Length;
                    foreach (var cell in row)
                    {
                        cells.Add(new GridCell.SavedGridCell(cell));
                    }
                }
            }

            public void Load(GameGrid gameGrid)
            {
                if (!CanReuse(gameGrid))
                {
                    gameGrid.cells = new GridCell[rows][];
                    for (var row = 0; row < rows; row++)
                    {
                        gameGrid.cells[row] = new GridCell[columns];
                    }

                    // New cells are placed by each saved entry's row and column before any entry
                    // loads, so all cell objects exist first.
                    cells.ForEach(savedCell =>
                    {
                        var gridCell = Instantiate(gameGrid.GridCellPrefab, gameGrid.transform);
                        gameGrid.cells[savedCell.row][savedCell.column] = gridCell;
                    });
                }

                cells.ForEach(savedCell =>
                {
                    var gridCell = gameGrid.cells[savedCell.row][savedCell.column];
                    savedCell.Load(gridCell, gameGrid);
                });

                // Runs after every cell is loaded, so each border sees its neighbours' final
                // connections.
                foreach (var row in gameGrid.cells)
                {
                    foreach (var cell in row)
                    {
                        cell.RefreshBorders();
                    }
                }
            }

            /// <summary>
            /// Reuse needs an existing grid with the same row count and the same width in every
            /// row.
            /// </summary>
            public bool CanReuse(GameGrid gameGrid)
            {
                return gameGrid.cells != null &&
                    gameGrid.cells.Length == rows &&
                    gameGrid.cells.All(row => row.Length == columns);
            }
        }
    }
}
