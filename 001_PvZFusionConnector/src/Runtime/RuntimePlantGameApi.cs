/*
 * Adapts a live Il2Cpp Board, its GridSystem and the CreatePlant singleton to IPlantGameApi. It
 * converts between integer plant and box types and the game's enums. The constructor throws
 * InvalidOperationException when the grid or CreatePlant is missing, so building the adapter can
 * fail. Apart from the grid and CreatePlant references captured at construction, values are read
 * from the game on each access.
 */
using Il2Cpp;
using UnityEngine;

namespace PvZFusionConnector.Runtime
{
    public sealed class RuntimePlantGameApi : IPlantGameApi
    {
        private readonly Board _board;
        private readonly GridSystem _grid;
        private readonly CreatePlant _createPlant;

        public RuntimePlantGameApi(Board board)
        {
            _board = board;
            // Failing here, instead of storing null, means no later member has to check the grid
            // again.
            _grid = board.gridSystem
                ?? throw new InvalidOperationException("Grid unavailable.");
            _createPlant = CreatePlant.Instance
                ?? throw new InvalidOperationException("CreatePlant unavailable.");
        }

        public int ColumnCount => _grid.ColumnCount;
        public int RowCount => _grid.RowCount;
        public int SunBalance => _board.theSun;

        public int PlantCount
        {
            get
            {
                // Sums the plant list of each cell, so a cell holding several plants counts each
                // one; a null cell or list counts zero. Example: three cells with one plant and
                // one cell with two gives 5.
                int total = 0;
                for (int row = 0; row < RowCount; row++)
                    for (int column = 0; column < ColumnCount; column++)
                        total += _grid.GetGrid(column, row)?.plants?.Count ?? 0;
                return total;
            }
        }

        public int GetBoxType(int column, int row)
        {
            // Returns the game's box enum as its underlying integer.
            return (int)_grid.GetBoxType(column, row);
        }

        public bool HasPlant(int column, int row)
        {
            return _grid.HasPlant(column, row);
        }

        public bool CheckBox(int column, int row, int plantType)
        {
            // Converts the integer type to the game's PlantType before asking CreatePlant whether
            // the cell accepts it.
            return _createPlant.CheckBox(column, row, (PlantType)plantType);
        }

        public IPlantObject? SetPlant(
            int column,
            int row,
            int plantType,
            object? targetPlant,
            float puffX,
            float puffY,
            bool isFreeSet,
            bool withEffect,
            object? hiddenPlant)
        {
            // The game receives null for the target and hidden plant regardless of the targetPlant
            // and hiddenPlant arguments; only the column, row, type, offset and two flags are
            // forwarded.
            var plant = _createPlant.SetPlant(
                column,
                row,
                (PlantType)plantType,
                null,
                new Vector2(puffX, puffY),
                isFreeSet,
                withEffect,
                null);
            // A null from the game becomes null, which the executor treats as a failed match.
            return plant is null ? null : new RuntimePlantObject(plant);
        }

        /// <summary>
        /// Reads the wrapped plant live each time, so the executor sees the plant's current type,
        /// cell and transform.
        /// </summary>
        private sealed class RuntimePlantObject : IPlantObject
        {
            private readonly Plant _plant;
            public RuntimePlantObject(Plant plant) => _plant = plant;
            public int PlantType => (int)_plant.thePlantType;
            public int Column => _plant.thePlantColumn;
            public int Row => _plant.thePlantRow;
            public Transform TrackingTransform => _plant.transform;
        }
    }
}
