// Host example: does the mod loader's part for the PvZ connector mod and no more. It lays out a
// plain level (5 lawn rows of 9 cells, a mower on each row, 50 sun) and an open almanac with two
// cards, creates ConnectorMod, initialises it, ticks OnUpdate on this one thread about 60 times a
// second as the engine would, and stops on Ctrl+C, SIGTERM or the Q key. Ctrl+Shift+F8, F9 and F12
// reach the mod's keyboard arm controllers.
using System.Runtime.InteropServices;
using Il2Cpp;
using PvZFusionConnector;
using UnityEngine;
using UnityEngine.UI;

var board = new Board(rows: 5, columns: 9, sun: 50);
Board.Instance = board;
CreatePlant.Instance = new CreatePlant();
CreateZombie.Instance = new CreateZombie();
CreateMower.Instance = new CreateMower();
for (int row = 0; row < board.rowNum; row++)
    CreateMower.Instance.SetMowerOnRoad(board.roadType[row], row);
InitBoard.Instance = new InitBoard { ready = true, board = board };
GameAPP.theBoardType = LevelType.Day;

AlmanacUI plantMenu = new AlmanacPlantMenu();
AlmanacUI zombieMenu = new AlmanacZombieMenu();
new AlmanacCardUI { menu = plantMenu, image = BlankCardImage(), PlantType = PlantType.Peashooter };
new AlmanacCardUI { menu = zombieMenu, image = BlankCardImage(), ZombieType = ZombieType.NormalZombie };

var stopping = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping.Set(); };
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopping.Set(); });

var mod = new ConnectorMod();
mod.OnInitializeMelon();
while (!stopping.Wait(16))
{
    ReadKeys();
    Input.BeginFrame();
    mod.OnUpdate();
}
mod.OnDeinitializeMelon();

void ReadKeys()
{
    if (Console.IsInputRedirected || !Console.KeyAvailable) return;
    var key = Console.ReadKey(intercept: true);
    if (key.Key == ConsoleKey.Q) stopping.Set();
    if (key.Modifiers.HasFlag(ConsoleModifiers.Control)) Input.Press(KeyCode.LeftControl);
    if (key.Modifiers.HasFlag(ConsoleModifiers.Shift)) Input.Press(KeyCode.LeftShift);
    if (key.Key == ConsoleKey.F8) Input.Press(KeyCode.F8);
    if (key.Key == ConsoleKey.F9) Input.Press(KeyCode.F9);
    if (key.Key == ConsoleKey.F12) Input.Press(KeyCode.F12);
}

// Blank placeholder art where the game's almanac picture would be.
static Image BlankCardImage()
{
    var texture = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: false);
    var image = new GameObject("AlmanacCard").AddComponent<Image>();
    image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    return image;
}
