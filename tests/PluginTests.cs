// Tests of each job of the plugin, loaded once as BepInEx loads it and driven by the stand-in frame loop.
using System;
using System.IO;
using System.Linq;
using ReactorNoiseControl;
using UnityEngine;
using Xunit;

// The plugin's state is static and Harmony's patches are global, so all tests share one load and
// run one at a time in this class.
public class PluginTests
{
    private const uint PowerLoop = 2054029125u;
    private static readonly uint[] s_reactorEvents = { PowerLoop, 351743855u, 3643524096u, 2692002185u, 357317039u, 1010911017u };
    private static readonly StringWriter s_output = new StringWriter();
    private static readonly GameObject s_listener = new GameObject("Listener");
    private static readonly string s_configPath;
    private static readonly string s_configAtLoad;
    private static readonly string s_outputAtLoad;

    static PluginTests()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Console.SetOut(s_output);
        new ReactorNoiseControlPlugin().Load();
        s_configPath = Path.GetFullPath("BepInEx/config/ReactorNoiseControl.cfg");
        s_configAtLoad = File.ReadAllText(s_configPath);
        s_outputAtLoad = s_output.ToString();
        s_listener.AddComponent<CellSoundListener>().m_akListener = s_listener.AddComponent<AkAudioListener>();
        // The first frames find the listener and note the file's write time for later reloads.
        Time.RunFrames(0.1f);
    }

    public PluginTests()
    {
        AkSoundEngine.Playing.Clear();
        s_output.GetStringBuilder().Clear();
    }

    // Rewrites the config file as a user would and runs the frames in which it is reloaded.
    private static void Configure(string enabled, string interceptMute, string totalVolume)
    {
        File.WriteAllText(s_configPath, "[General]\nEnabled = " + enabled + "\n[Mute]\nInterceptMute = " + interceptMute + "\n[Volume]\nTotalVolume = " + totalVolume + "\n");
        Time.RunFrames(1.1f);
    }

    private static bool Plays(uint eventID) { return AkSoundEngine.Playing.Values.Any(events => events.Contains(eventID)); }

    [Fact]
    public void LoadWritesDefaultsAndStartsHiddenBehaviour()
    {
        Assert.Contains("Enabled = true", s_configAtLoad);
        Assert.Contains("TotalVolume = 100", s_configAtLoad);
        Assert.Contains("InterceptMute = true", s_configAtLoad);
        Assert.Contains("[ReactorNoiseControl] loaded v0.1", s_outputAtLoad);
        var behaviour = Assert.Single(UnityEngine.Object.FindObjectsOfType<ReactorNoiseControlBehaviour>());
        Assert.Equal(HideFlags.HideAndDontSave, behaviour.gameObject.hideFlags);
    }

    [Fact]
    public void ReactorEventsAreHeldBackThroughEveryPostWhileEnabledAndMuted()
    {
        Configure("true", "true", "100");
        var player = new CellSoundPlayer();
        foreach (var eventID in s_reactorEvents)
        {
            CellSound.Post(eventID);
            CellSound.Post(eventID, new Vector3(1f, 2f, 3f));
            player.Post(eventID, new Vector3(1f, 2f, 3f));
            player.Post(eventID, true);
        }
        Assert.Empty(AkSoundEngine.Playing);
        CellSound.Post(42u);
        Assert.True(Plays(42u));

        Configure("false", "true", "100");
        player.Post(PowerLoop, true);
        Assert.True(Plays(PowerLoop));
    }

    [Fact]
    public void TurningMuteOnStopsAPlayingLoop()
    {
        Configure("true", "false", "100");
        var player = new CellSoundPlayer();
        player.Post(PowerLoop, true);
        Assert.True(Plays(PowerLoop));

        Configure("true", "true", "100");
        Assert.False(Plays(PowerLoop));
        Assert.Contains("[ReactorNoiseControl] intercept mute ON", s_output.ToString());

        // Disabled, turning mute on stops nothing; enabling again does.
        Configure("false", "false", "100");
        player.Post(PowerLoop, true);
        Configure("false", "true", "100");
        Assert.True(Plays(PowerLoop));
        Configure("true", "true", "100");
        Assert.False(Plays(PowerLoop));
    }

    [Fact]
    public void TotalVolumeReachesALoopStartedAfterTheFirstApply()
    {
        var listenerId = AkSoundEngine.GetAkGameObjectID(s_listener);
        Configure("true", "false", "40");
        var player = new CellSoundPlayer();
        player.Post(PowerLoop, true);
        Time.RunFrames(0.3f);
        Assert.Equal(0.4f, AkSoundEnginePINVOKE.Volumes[(player.ID, listenerId)]);

        Configure("true", "false", "250");
        Assert.Equal(1f, AkSoundEnginePINVOKE.Volumes[(player.ID, listenerId)]);
        Configure("false", "false", "40");
        Assert.Equal(1f, AkSoundEnginePINVOKE.Volumes[(player.ID, listenerId)]);

        // While muted the volume is ignored, and said so once.
        Configure("true", "true", "50");
        Time.RunFrames(1f);
        Assert.Single(s_output.ToString().Split('\n'), line => line.Contains("TotalVolume is ignored"));
    }

    [Fact]
    public void ConfigEditsAreReloadedAndABadValueIsReported()
    {
        Configure("true", "true", "loud");
        Assert.Contains("[ReactorNoiseControl] config reload failed", s_output.ToString());

        Configure("true", "true", "100");
        Assert.Contains("[ReactorNoiseControl] config reloaded", s_output.ToString());
    }
}
