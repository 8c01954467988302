// Stand-in for the game's own types (its assembly is not available here): the characters, their
// statuses, the HUD's notifications and the map's segment number, with only what the mod calls.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static List<Character> AllCharacters = new List<Character>();

    public bool isBot;
    public Object Ghost;
    public bool IsLocal;
    public bool inAirport;
    public bool stuck;
    public CharacterRefs refs;
    public CharacterData data = new CharacterData();
    private float stamina = 1f;

    // Forces that reached this character's body, oldest first.
    public readonly List<Vector3> Forces = new List<Vector3>();

    public class CharacterRefs
    {
        public CharacterRagdoll ragdoll;
        public CharacterAfflictions afflictions;
    }

    public Vector3 Center => transform.position;
    public Vector3 Head => transform.position + Vector3.up * 0.6f;
    public PhotonView photonView => GetComponent<PhotonView>();

    private void Awake()
    {
        refs = new CharacterRefs { ragdoll = new CharacterRagdoll(this), afflictions = GetComponent<CharacterAfflictions>() };
        AllCharacters.Add(this);
    }

    public float GetTotalStamina() => stamina;
    public void AddStamina(float amount) { stamina = Mathf.Clamp01(stamina + amount); }
    public bool IsStuck() => stuck;

    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 position, float radius) { Forces.Add(force); }

    [PunRPC]
    public void RPCA_Unstick() { stuck = false; }

    [PunRPC]
    public void RPCA_UnFall() { data.fallSeconds = 0f; }
}

public class CharacterRagdoll
{
    private readonly Character owner;
    public CharacterRagdoll(Character owner) { this.owner = owner; }
    public void MoveAllRigsInDirection(Vector3 delta) { owner.transform.position += delta; }
}

public class CharacterData
{
    public float fallSeconds;
    public float currentRagdollControll = 1f;
    public bool isGrounded = true;
    public Vector3 avarageVelocity;
    public bool isClimbing;
    public float GetTargetRagdollControll() => 1f;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury = 0, Hunger = 1, Poison = 3, Web = 4 }

    public float[] currentStatuses = new float[5];

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    // The game's own flags are taken and not used here.
    public void AddStatus(STATUSTYPE type, float amount, params bool[] flags)
    {
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] + amount);
    }

    public void SubtractStatus(STATUSTYPE type, float amount, params bool[] flags)
    {
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] - amount);
    }
}

public class UI_Notifications : MonoBehaviour
{
    public readonly List<string> Lines = new List<string>();
    public void AddNotification(string text)
    {
        System.Console.WriteLine("[HUD] " + text);
        Lines.Add(text);
    }
}

public static class MapHandler
{
    public static int CurrentSegmentNumber { get; set; }
}
