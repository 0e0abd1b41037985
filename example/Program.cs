// The host's part: the game's menu and clock (here the stand-ins from stubs/), a timer with a
// callback and a few items, then the frame update that calls Update a few tens of milliseconds apart.
using System;
using System.Diagnostics;
using System.Threading;
using ObleZa.SilentHunter5;
using ScriptManagerWrappers;

var menu = new MenuRootWrapper { TimeCompression = 8 };
var game = new GameWrapper { CurrentGameDateTime = new DateTime(1939, 9, 1, 6, 0, 0) };
var start = game.CurrentGameDateTime;
var timer = new CALNEVIO(menu, game, (ID, SubID, elapsedtime) =>
    Console.WriteLine($"{game.CurrentGameDateTime:HH:mm:ss}  item {ID}.{SubID} finished, elapsed {elapsedtime:F1} game s"));

timer.AddItem(1, 0, 40f, false, true);                      // one-shot countdown of 40 game seconds
timer.AddItem(2, 0, 10f, true, true);                       // looping countdown of 10 game seconds
timer.AddItem(3, 0, start.AddSeconds(60), false, true);     // alarm at 06:01:00 on the game clock
timer.AddItem(4, 0, start.AddSeconds(30),                   // alarm at 06:00:30, then every 20 s
    new DateTime(1, 1, 1, 0, 0, 20), true, true);
timer.Start();

var frame = Stopwatch.StartNew();
for (int i = 1; i <= 100; i++)
{
    Thread.Sleep(30);
    game.CurrentGameDateTime =
        game.CurrentGameDateTime.AddMilliseconds(frame.ElapsedMilliseconds * menu.TimeCompression);
    frame.Restart();
    if (i == 50)
    {
        Console.WriteLine($"{game.CurrentGameDateTime:HH:mm:ss}  player sets time compression 64");
        menu.TimeCompression = 64;
    }
    timer.Update();
}
timer.Stop();
