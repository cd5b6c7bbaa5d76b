// Stand-in for the game's sound classes, which post their events to Wwise.
using System.Runtime.CompilerServices;
using UnityEngine;

// The Post methods are kept from inlining so that the plugin's Harmony patches always run.
public static class CellSound
{
    // The game's own global sound object, used for events that have no player.
    private static readonly ulong s_id = AkSoundEngine.NewObjectId();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Post(uint eventID) { AkSoundEngine.PostEvent(eventID, s_id); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Post(uint eventID, Vector3 position) { AkSoundEngine.PostEvent(eventID, s_id); }
}

public class CellSoundPlayer
{
    public ulong ID { get; } = AkSoundEngine.NewObjectId();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Post(uint eventID, Vector3 position) { AkSoundEngine.PostEvent(eventID, ID); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Post(uint eventID, bool isGlobal) { AkSoundEngine.PostEvent(eventID, ID); }

    public void Stop() { AkSoundEngine.StopAll(ID); }
}

public class CellSoundListener : MonoBehaviour
{
    public AkAudioListener m_akListener;
}
