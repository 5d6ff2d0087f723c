// The plug-in loaded as the loader does, in a room that the example's host builds, with each
// event delivered through the network stand-in's dispatch.
using System.Collections.Generic;
using System.Linq;
using KickBecomeBones;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// me joins first, so it is the local character; bob and carol are remote.
    /// </summary>
    private readonly Character me, bob, carol;

    /// <summary>
    /// The static constructor loads the plug-in once for the whole class, while xUnit builds a new
    /// instance, and so runs the constructor below, for every test.
    /// </summary>
    static PluginTests() { new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }

    // Pending stand-ups run out, then the plug-in and the room start anew.
    public PluginTests()
    {
        // Without this wait, coroutines left over from the last test would resume during the next
        // test's Engine.Run and add their sends to the freshly cleared Sent list.
        Engine.Run(2f);
        Plugin.recentKickSenders.Clear();
        Plugin.shieldUntil = 0f;
        Plugin.forceNegationSent = false;
        Plugin.notices.Clear();
        Character.AllCharacters.Clear();
        PhotonNetwork.LocalPlayer = null;
        PhotonNetwork.Sent.Clear();
        // Reset because NoticesStackNewestOnTopAndFadeOut sets the width to 800.
        Screen.width = 1920;
        me = Program.Join(1, "alice", "Alice");
        bob = Program.Join(2, "bob", "Bob");
        carol = Program.Join(3, "carol", "Carol");
    }

    /// <summary>
    /// A kick is dispatched on the kicker's own view with no arguments, just as the host's kick
    /// event does it.
    /// </summary>
    private static void Kick(Character from) { from.refs.view.Dispatch("RPCA_Kick", from.refs.view.Controller); }
    private static void Fall(Character from, Character on) { on.refs.view.Dispatch("RPCA_Fall", from.refs.view.Controller, 2f, 0f); }
    /// <summary>
    /// Every push arrives on the local character's view.
    /// </summary>
    private void Push(Character from, Vector3 force) { me.refs.view.Dispatch("RPCA_AddForceAtPosition", from.refs.view.Controller, force, new Vector3(), 1f); }
    private static List<PhotonNetwork.SentRpc> Sent(string method) { return PhotonNetwork.Sent.FindAll(s => s.method == method); }

    [Fact]
    public void KickThenFallWithinThreeSecondsIsCancelledAndPunished()
    {
        Kick(bob);
        // 2.5 s after the kick is still inside the window, while FallsThatAreNotKicksGoAhead shows
        // that a fall 3 s after the kick goes ahead.
        Engine.Run(2.5f);
        float armed = Time.time;
        Fall(bob, me);
        Assert.False(me.data.fallen);
        // The cancelled fall leaves exactly one affliction on me: a 20-second invincibility marked
        // as from milk.
        Affliction_Invincibility milk = Assert.IsType<Affliction_Invincibility>(Assert.Single(me.refs.afflictions.afflictionList));
        Assert.Equal(20f, milk.totalTime);
        Assert.True(milk.isFromMilk);
        Assert.True(bob.data.dead);
        Assert.Same(bob.refs.view, Assert.Single(Sent("RPCA_Die")).view);
        Assert.Equal(3, Plugin.notices.Count);
        Engine.Run(1.5f);
        // Each UnFall time is measured from the fall. Coroutines resume only at frame boundaries,
        // so each bound allows one extra frame of 1/64 s past 0.25 s and 1.05 s.
        List<float> unFalls = Sent("RPCA_UnFall").ConvertAll(s => s.time - armed);
        Assert.Equal(2, unFalls.Count);
        Assert.InRange(unFalls[0], 0.25f, 0.25f + Engine.FrameLength);
        Assert.InRange(unFalls[1], 1.05f, 1.05f + Engine.FrameLength);
    }

    [Fact]
    public void FallsThatAreNotKicksGoAhead()
    {
        Kick(bob);
        Engine.Run(3f);
        Fall(bob, me);
        Assert.True(me.data.fallen);

        // The first fall went ahead, so fallen is cleared by hand. The fall then comes from carol,
        // not from bob who kicked, so it goes ahead too.
        me.data.fallen = false;
        Kick(bob);
        Fall(carol, me);
        Assert.True(me.data.fallen);

        // A fall on a character other than the local one goes ahead, even when its sender kicked.
        Fall(bob, carol);
        Assert.True(carol.data.fallen);

        me.data.fallen = false;
        // Once bob has no entry in AllCharacters, his fall goes ahead, he is not killed and no
        // invincibility is given.
        Character.AllCharacters.Remove(bob);
        Fall(bob, me);
        Assert.True(me.data.fallen);
        Assert.False(bob.data.dead);
        Assert.Empty(me.refs.afflictions.afflictionList);
    }

    [Fact]
    public void TheShieldAnswersTheFirstPushOnceAndEachKickArmsItAgain()
    {
        Vector3 force = new Vector3(1f, 2f, 3f);
        Kick(bob);
        Fall(bob, me);
        Push(carol, force);
        Push(carol, force);
        // Both pushes are absorbed, but only the first is answered, and the answer is the opposite
        // force (-1, -2, -3).
        Assert.Equal(-force, (Vector3)Assert.Single(Sent("RPCA_AddForceAtPosition")).args[0]);
        Assert.Equal(new Vector3(), me.totalForce);

        // Two seconds later the shield no longer holds, and carol's push is applied in full.
        Engine.Run(2f);
        Push(carol, force);
        Assert.Equal(force, me.totalForce);

        // A new kick and fall arm the shield again, so this push is absorbed and answered a second
        // time, and totalForce stays at the earlier push.
        Kick(bob);
        Fall(bob, me);
        Push(carol, force);
        Assert.Equal(2, Sent("RPCA_AddForceAtPosition").Count);
        Assert.Equal(force, me.totalForce);
    }

    [Fact]
    public void NoticesStackNewestOnTopAndFadeOut()
    {
        Kick(bob);
        Fall(bob, me);
        Engine.Run(Engine.FrameLength);
        // The rows are 46 apart. The third label drawn sits highest, at y 642.4, and is the notice
        // that names Bob.
        float[] rows = { 734.4f, 688.4f, 642.4f };
        for (int i = 0; i < 3; i++) Assert.Equal(rows[i], GUI.labels[i].rect.y, 2);
        Assert.Equal("Bob 踢了你！", GUI.labels[2].text);
        // At a width of 1920 the label is 1000 wide; at a width of 800 it is 736.
        Assert.Equal(1000f, GUI.labels[0].rect.width);

        Screen.width = 800;
        Engine.Run(Engine.FrameLength);
        Assert.Equal(736f, GUI.labels[0].rect.width, 2);

        // This brings the notices to 7 s after the fall, when alpha is 0.67, and one second and a
        // frame later none are drawn.
        Engine.Run(7f - 2 * Engine.FrameLength);
        Assert.Equal(0.67f, GUI.labels[0].color.a, 2);
        Engine.Run(1f + Engine.FrameLength);
        Assert.Empty(GUI.labels);
    }

    [Fact]
    public void KickRecordsArePrunedPastSixteenActorsAndOnlyWhenOlderThanFiveSeconds()
    {
        // Actors 1–10 kick, then 6 s pass so their records are older than five seconds. Actors
        // 11–16 bring the count to 16 without any pruning. Actor 17 pushes it past sixteen, which
        // drops the ten old records and leaves actors 11–17.
        for (int actor = 1; actor <= 10; actor++) bob.refs.view.Dispatch("RPCA_Kick", new Player(actor, "p"));
        Engine.Run(6f);
        for (int actor = 11; actor <= 16; actor++) bob.refs.view.Dispatch("RPCA_Kick", new Player(actor, "p"));
        Assert.Equal(16, Plugin.recentKickSenders.Count);
        bob.refs.view.Dispatch("RPCA_Kick", new Player(17, "p"));
        Assert.Equal(Enumerable.Range(11, 7), Plugin.recentKickSenders.Keys.OrderBy(k => k));
    }

    [Fact]
    public void AKickerWithoutACharacterNameIsNamedByNickname()
    {
        // With a null character name, the notice falls back to the nickname "bob".
        bob.characterName = null;
        Kick(bob);
        Fall(bob, me);
        Assert.Contains(Plugin.notices, n => n.Text == "bob 踢了你！");
    }
}
