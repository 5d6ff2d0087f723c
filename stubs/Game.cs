// Stand-in for the host game's own types that the plug-in patches and calls.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;

    public CharacterRefs refs;
    public CharacterData data = new CharacterData();
    public string characterName;
    // The sum of the forces applied, standing in for the character's body.
    public Vector3 totalForce;

    private void Awake()
    {
        refs = new CharacterRefs { view = gameObject.GetComponent<PhotonView>(), afflictions = new CharacterAfflictions() };
        AllCharacters.Add(this);
    }

    public void RPCA_Fall(float seconds, float delay, PhotonMessageInfo info) { data.fallen = true; }
    public void RPCA_UnFall() { data.fallen = false; }
    public void RPCA_Die() { data.dead = true; }
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 point, float radius, PhotonMessageInfo info) { totalForce = totalForce + force; }
}

public class CharacterRefs
{
    public PhotonView view;
    public CharacterAfflictions afflictions;
}

public class CharacterData
{
    public bool dead;
    public bool fallen;
}

public class CharacterAfflictions
{
    public readonly List<Peak.Afflictions.Affliction> afflictionList = new List<Peak.Afflictions.Affliction>();
    public void AddAffliction(Peak.Afflictions.Affliction affliction, bool fromRPC) { afflictionList.Add(affliction); }
}

public class CharacterGrabbing : MonoBehaviour
{
    // The kick itself happens on the kicker's client, which then knocks the victim down.
    public void RPCA_Kick(PhotonMessageInfo info) { }
}

namespace Peak.Afflictions
{
    public class Affliction
    {
        public float totalTime;
        public float timeElapsed;
    }

    public class Affliction_Invincibility : Affliction
    {
        public bool isFromMilk;
    }
}
