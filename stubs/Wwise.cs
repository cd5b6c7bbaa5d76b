// Stand-in for the Wwise sound engine: it records what plays on each sound object and the volumes set, and prints them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class AkAudioListener : MonoBehaviour
{
}

public static class AkSoundEngine
{
    // The events playing on each sound object id.
    public static readonly Dictionary<ulong, List<uint>> Playing = new Dictionary<ulong, List<uint>>();
    private static readonly Dictionary<GameObject, ulong> s_gameObjectIds = new Dictionary<GameObject, ulong>();
    private static ulong s_lastId;

    public static ulong GetAkGameObjectID(GameObject gameObject)
    {
        if (!s_gameObjectIds.TryGetValue(gameObject, out var id)) s_gameObjectIds[gameObject] = id = NewObjectId();
        return id;
    }

    internal static ulong NewObjectId() { return ++s_lastId; }

    internal static void PostEvent(uint eventID, ulong id)
    {
        if (!Playing.TryGetValue(id, out var events)) Playing[id] = events = new List<uint>();
        events.Add(eventID);
        Console.WriteLine("[Wwise] play " + eventID + " on object " + id);
    }

    internal static void StopAll(ulong id)
    {
        if (!Playing.Remove(id, out var events)) return;
        foreach (var eventID in events) Console.WriteLine("[Wwise] stop " + eventID + " on object " + id);
    }
}

public static class AkSoundEnginePINVOKE
{
    // The output bus volume of each emitter and listener pair.
    public static readonly Dictionary<(ulong, ulong), float> Volumes = new Dictionary<(ulong, ulong), float>();

    public static void CSharp_SetGameObjectOutputBusVolume(ulong emitter, ulong listener, float volume)
    {
        Volumes[(emitter, listener)] = volume;
        Console.WriteLine("[Wwise] volume " + volume + " on object " + emitter + " for listener " + listener);
    }
}
