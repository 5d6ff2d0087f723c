// The host's part: loads the plug-in as the loader does, then plays a room's events from a file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using KickBecomeBones;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Maps actor number to character. Join fills it, and the kick event and Deliver look up actors
    /// in it, so an event that names an actor who has not joined throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<int, Character> characters = new Dictionary<int, Character>();

    public static void Main(string[] args)
    {
        // Echoes every RPC the plug-in sends, stamped with the engine time, so the output
        // interleaves sends with the events that caused them.
        PhotonNetwork.OnSent = delegate (PhotonNetwork.SentRpc s)
        {
            Console.WriteLine(Stamp() + " [RPC] sent to the room: " + s.method + " on " + s.view.gameObject.name + " (" + string.Join(", ", s.args) + ")");
        };
        // The stub's AddComponent runs Plugin's Awake at once, so the plug-in is set up before the
        // first event is read.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        foreach (string raw in File.ReadAllLines(args[0]))
        {
            // Everything after '#' is ignored, so "wait 2.5 # stand up" becomes "wait 2.5", and
            // lines that are blank or hold only a comment are skipped.
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine(Stamp() + " > " + line);
            switch (w[0])
            {
                // "player 2 bob Bob" gives actor 2, nickname bob and character name Bob; without
                // the fourth word the character name stays null.
                case "player": Join(int.Parse(w[1]), w[2], w.Length > 3 ? w[3] : null); break;
                // "kick 2" runs RPCA_Kick on actor 2's own character, with actor 2 as the sender.
                case "kick": Deliver(characters[int.Parse(w[1])], w[1], "RPCA_Kick"); break;
                // "fall 2" runs RPCA_Fall on the local character, sent by actor 2, with the fixed
                // arguments 2 and 0.
                case "fall": Deliver(Character.localCharacter, w[1], "RPCA_Fall", 2f, 0f); break;
                case "push":
                    // "push 3 1 2 3" pushes the local character with force (1, 2, 3), sent by
                    // actor 3.
                    Vector3 force = new Vector3(Number(w[2]), Number(w[3]), Number(w[4]));
                    Deliver(Character.localCharacter, w[1], "RPCA_AddForceAtPosition", force, new Vector3(), 1f);
                    break;
                // Advances the engine frame by frame for the given seconds, then prints the
                // notices and characters as they stand after the last frame.
                case "wait": Engine.Run(Number(w[1])); Show(); break;
                default: throw new InvalidDataException("Unknown event: " + line);
            }
        }
    }

    // A player joins with a character; the first one is the local player.
    public static Character Join(int actor, string nickname, string characterName)
    {
        Player player = new Player(actor, nickname);
        GameObject go = new GameObject(nickname);
        go.AddComponent<PhotonView>().Controller = player;
        Character c = go.AddComponent<Character>();
        c.characterName = characterName;
        go.AddComponent<CharacterGrabbing>();
        // LocalPlayer is null only until the first join, so the first player becomes the local
        // one. The tests set it back to null before joining again.
        if (PhotonNetwork.LocalPlayer == null) { PhotonNetwork.LocalPlayer = player; Character.localCharacter = c; }
        characters[actor] = c;
        return c;
    }

    // An RPC from that actor's player arrives on the character's view.
    private static void Deliver(Character on, string actor, string method, params object[] args)
    {
        // The sender is the Player that Join gave the actor's view, so handlers see the same
        // Player object that Join created.
        on.refs.view.Dispatch(method, characters[int.Parse(actor)].refs.view.Controller, args);
    }

    private static void Show()
    {
        // GUI.labels holds only the labels drawn in the last frame, so before any wait it is
        // empty.
        if (GUI.labels.Count == 0) Console.WriteLine("       no notices on screen");
        foreach (GUI.Drawn d in GUI.labels)
            Console.WriteLine("       notice \"" + d.text + "\" y=" + d.rect.y.ToString("0.0") + " alpha=" + d.color.a.ToString("0.00"));
        foreach (Character c in Character.AllCharacters)
        {
            List<string> afflictions = new List<string>();
            foreach (Peak.Afflictions.Affliction a in c.refs.afflictions.afflictionList)
            {
                Peak.Afflictions.Affliction_Invincibility i = a as Peak.Afflictions.Affliction_Invincibility;
                // A line reads, for example, "Affliction_Invincibility 20 s from milk".
                afflictions.Add(a.GetType().Name + " " + a.totalTime + " s" + (i != null && i.isFromMilk ? " from milk" : ""));
            }
            Console.WriteLine("       " + c.gameObject.name + ": fallen=" + c.data.fallen + " dead=" + c.data.dead
                + " force=" + c.totalForce + " afflictions=[" + string.Join(", ", afflictions) + "]");
        }
    }

    private static string Stamp() { return Time.time.ToString("0.00"); }
    /// <summary>
    /// InvariantCulture makes "1.5" parse the same on any system locale.
    /// </summary>
    private static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
}
