// Stand-in for the game's own Il2Cpp types: a plain board of cells, plants, zombies, mowers and
// sun, with the singletons that place things on it and the almanac cards. The host example sets
// up a board; the connector finds these types by name and changes the board through them.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.UI;

namespace Il2Cpp
{
    public enum PlantType { Nothing = -1, Peashooter = 0, SunFlower = 1, CherryBomb = 2, WallNut = 3, PotatoMine = 4, LilyPad = 16 }
    public enum ZombieType { Nothing = -1, NormalZombie = 0, ConeZombie = 2, BucketZombie = 4, SnorkleZombie = 11, BalloonZombie = 16 }
    public enum BoxType { Grass = 0, Water = 1, Dirt = 2, Roof = 3, Stone = 4, River = 5, DirtWater = 6, Lava = 7 }
    public enum LevelType { Day, Night, Pool, Roof, Challenge }

    public static class GameAPP
    {
        public static LevelType theBoardType;
    }

    public static class TypeMgr
    {
        public static bool WaterZombie(ZombieType type) => type == ZombieType.SnorkleZombie;
        public static bool IsAirZombie(ZombieType type) => type == ZombieType.BalloonZombie;
    }

    public sealed class Board : MonoBehaviour
    {
        public static Board Instance { get; set; }
        public GridSystem gridSystem;
        public int rowNum;
        public int columnNum;
        public object boardSpawner = new();
        public int[] roadType;
        public List<Zombie> zombieArray = new();
        public List<Mower> mowerArray = new();
        public int theSun { get; set; }

        /// <summary>A board of lawn rows and columns with its sun; the host places the mowers.</summary>
        public Board(int rows, int columns, int sun)
        {
            rowNum = rows;
            columnNum = columns;
            theSun = sun;
            gridSystem = new GridSystem(columns, rows);
            roadType = new int[rows];
        }

        public void GetSun(float amount, bool playSound) => theSun += (int)amount;
    }

    public sealed class Grid
    {
        public BoxType boxType;
        public List<Plant> plants = new();
    }

    public sealed class GridSystem
    {
        private readonly Grid[,] _cells;

        public GridSystem(int columns, int rows)
        {
            _cells = new Grid[columns, rows];
            for (int column = 0; column < columns; column++)
                for (int row = 0; row < rows; row++)
                    _cells[column, row] = new Grid();
        }

        public int ColumnCount => _cells.GetLength(0);
        public int RowCount => _cells.GetLength(1);
        /// <summary>Cells are one unit wide from x 0, so the lawn ends at the column count.</summary>
        public float GridMaxX => ColumnCount;

        public Grid GetGrid(int column, int row)
            => column >= 0 && row >= 0 && column < ColumnCount && row < RowCount ? _cells[column, row] : null;

        public BoxType GetBoxType(int column, int row) => GetGrid(column, row)?.boxType ?? BoxType.Grass;
        public bool HasPlant(int column, int row) => GetGrid(column, row)?.plants.Count > 0;
    }

    public sealed class Plant : MonoBehaviour
    {
        public PlantType thePlantType;
        public int thePlantColumn;
        public int thePlantRow;
    }

    public sealed class CreatePlant
    {
        public static CreatePlant Instance { get; set; }

        /// <summary>An empty cell takes a plant; water takes only a lily pad.</summary>
        public bool CheckBox(int column, int row, PlantType plantType)
        {
            var cell = Board.Instance?.gridSystem.GetGrid(column, row);
            if (cell is null || cell.plants.Count > 0) return false;
            bool water = cell.boxType is BoxType.Water or BoxType.River;
            return water == (plantType == PlantType.LilyPad);
        }

        public Plant SetPlant(int column, int row, PlantType plantType, Plant targetPlant, Vector2 puff, bool isFreeSet, bool withEffect, Plant hiddenPlant)
        {
            var board = Board.Instance;
            if (board is null || !CheckBox(column, row, plantType)) return null;
            var plant = new Plant { thePlantType = plantType, thePlantColumn = column, thePlantRow = row };
            plant.transform.position = new Vector3(column + 0.5f, row, 0);
            board.gridSystem.GetGrid(column, row).plants.Add(plant);
            return plant;
        }
    }

    public sealed class Zombie : MonoBehaviour
    {
        public ZombieType theZombieType;
        public int theZombieRow;
        public bool isMindControlled;
    }

    public sealed class CreateZombie
    {
        public static CreateZombie Instance { get; set; }

        public Zombie SetZombie(int row, ZombieType zombieType, float x, bool isMindControlled)
        {
            var board = Board.Instance;
            if (board is null || row < 0 || row >= board.rowNum) return null;
            var zombie = new Zombie { theZombieType = zombieType, theZombieRow = row, isMindControlled = isMindControlled };
            zombie.transform.position = new Vector3(x, row, 0);
            board.zombieArray.Add(zombie);
            return zombie;
        }
    }

    public sealed class Mower : MonoBehaviour
    {
        public int theMowerRow;
        public bool started;

        public void Die()
        {
            gameObject.SetActive(false);
            Board.Instance?.mowerArray.Remove(this);
        }
    }

    public sealed class CreateMower
    {
        public static CreateMower Instance { get; set; }

        public Mower SetMowerOnRoad(int roadType, int row)
        {
            var board = Board.Instance;
            if (board is null) return null;
            var mower = new Mower { theMowerRow = row };
            board.mowerArray.Add(mower);
            return mower;
        }
    }

    public sealed class InitBoard
    {
        public static InitBoard Instance { get; set; }
        public bool ready;
        public Board board;
    }

    public class AlmanacUI : MonoBehaviour { }
    public sealed class AlmanacPlantMenu : AlmanacUI { }
    public sealed class AlmanacZombieMenu : AlmanacUI { }

    public sealed class AlmanacCardUI : MonoBehaviour
    {
        public AlmanacUI menu;
        public Image image;
        public PlantType PlantType = PlantType.Nothing;
        public ZombieType ZombieType = ZombieType.Nothing;
    }
}
