// The start: does the host's part. It loads the plug-in as BepInEx does, creates the game's scene,
// terrain and player, then plays one frame per line of standard input until the input ends: each
// word the name of a key held during that frame, a number the mouse-wheel delta.
using System;
using System.Collections.Generic;
using System.Globalization;
using TerraHoe;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<TerraHoePlugin>();
new GameObject("_NetScene").AddComponent<ZNetScene>();
new GameObject("Terrain").AddComponent<TerrainComp>();
new GameObject("Player").AddComponent<Player>();

string line;
while ((line = Console.ReadLine()) != null)
{
    List<KeyCode> held = new List<KeyCode>();
    float wheel = 0f;
    foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        if (float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float delta))
        {
            wheel += delta;
        }
        else if (Enum.TryParse(word, true, out KeyCode key))
        {
            held.Add(key);
        }
        else
        {
            Console.WriteLine($"Unknown key skipped: {word}");
        }
    }
    PlayerLoop.RunFrame(held, wheel);
}
