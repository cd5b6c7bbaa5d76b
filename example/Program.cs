// Example host: plays BepInEx's, Unity's and the game's part on the stand-ins, then runs commands from standard input.
using System;
using System.Globalization;
using ReactorNoiseControl;
using UnityEngine;

// BepInEx constructs the plugin and calls Load; the game has a listener and a player for the reactor.
new ReactorNoiseControlPlugin().Load();
var listener = new GameObject("Listener");
listener.AddComponent<CellSoundListener>().m_akListener = listener.AddComponent<AkAudioListener>();
var reactor = new CellSoundPlayer();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        if (words[0] == "wait")
        {
            Time.RunFrames(float.Parse(words[1], CultureInfo.InvariantCulture));
            continue;
        }
        var id = uint.Parse(words[1]);
        var xyz = Array.ConvertAll(words[2..], word => float.Parse(word, CultureInfo.InvariantCulture));
        var at = xyz.Length == 3 ? new Vector3(xyz[0], xyz[1], xyz[2]) : (Vector3?)null;
        if (words[0] == "post" && at == null) CellSound.Post(id);
        else if (words[0] == "post") CellSound.Post(id, at.Value);
        else if (words[0] == "play" && at == null) reactor.Post(id, true);
        else if (words[0] == "play") reactor.Post(id, at.Value);
        else throw new FormatException();
    }
    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
    {
        Console.WriteLine("commands: post ID [X Y Z], play ID [X Y Z], wait SECONDS");
    }
}
