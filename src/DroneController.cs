/*
 * Moves the locally controlled drone and keeps its captured NPCs in a formation around it. Each
 * physics step reads WASD movement, then rebuilds one anchor object per entry in characters,
 * either in a circle or in a half-circle facing the mouse. Each NPC's target is the anchor at its
 * own index, unless it has been sent to pick up a ground gun. Guns in the zone go to NPCs whose
 * guns are weaker. Commands relay through ClientRpcs so that every client runs the same local add,
 * remove or rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public partial class DroneController : NetworkBehaviour
{
    public float speed;
    private Formation formation;
    /// <summary>
    /// From the default of 5, steps of 0.5 keep distanceToNpc between 4 and 12 inclusive.
    /// </summary>
    public static float MAX_DISTANCE_TO_NPC = 12f;
    public static float MIN_DISTANCE_TO_NPC = 4f;
    public static float DISTANCE_TO_NPC_STEP = .5f;


    /// <summary>
    /// Radius of the formation, measured from anchorCenter when anchors are rebuilt.
    /// </summary>
    [SyncVar]
    public float distanceToNpc = 5f;


    public List<GameObject> characters = new List<GameObject>();
    public List<GameObject> anchors = new List<GameObject>();
    public GameObject anchorCenter;
    public GameObject anchorPrefab;
    /// <summary>
    /// Holds the five nearest path nodes, refreshed every Update and exposed through closestNodes.
    /// </summary>
    private List<GameObject> _closestNodes;

    private Rigidbody2D _rigidBody2D;
    private CircleCollider2D colliderZOC;

    /// <summary>
    /// Mouse direction in degrees. It is not refreshed while the right mouse button is held, so the
    /// formation keeps its facing.
    /// </summary>
    private float cameraAngle;




    public bool IsDead { get; set; }


    private NetworkIdentity playerId;

    public Sprite[] skins;


    // Flag: Game is over.
    public bool isGameOver;



    void Awake()
    {
        _closestNodes = new List<GameObject>();
        _rigidBody2D = GetComponent<Rigidbody2D>();
        // Needs a child with ZoneOfInfluence that also carries a CircleCollider2D. Otherwise this
        // throws.
        colliderZOC = GetComponentInChildren<ZoneOfInfluence>().GetComponent<CircleCollider2D>();
        isGameOver = false;
    }

    // Update is called once per frame
    void Update()
    {

        // Only the authoritative client of a living drone that has an anchor center handles input.
        if (!hasAuthority || IsDead || anchorCenter == null)
        {
            return;
        }


        if (!Input.GetMouseButton(1))
        {
            cameraAngle = GetCameraAngleDeg();
        }

        ShootNPCGuns();
        // Update closest drone nodes
        _closestNodes = PathFinding.GetClosestNodes(transform.position, 5);
    }

    void FixedUpdate()
    {
        if (!hasAuthority || IsDead || anchorCenter == null)
        {
            return;
        }

        Vector2 position = _rigidBody2D.position;
        Vector2 force = Vector2.zero;

        if (Input.GetKey(KeyCode.W))
        {
            force += Vector2.up;
        }
        if (Input.GetKey(KeyCode.A))
        {
            force += Vector2.left;
        }
        if (Input.GetKey(KeyCode.S))
        {
            force += Vector2.down;
        }
        if (Input.GetKey(KeyCode.D))
        {
            force += Vector2.right;
        }

        // Normalizing keeps diagonal speed equal to straight speed. With no key pressed the vector
        // stays zero and the drone does not move.
        _rigidBody2D.MovePosition(position + force.normalized * Time.fixedDeltaTime * speed);

        // The anchors are rebuilt every step, then rotated, then rescaled. A distance change is
        // therefore redone from distanceToNpc on the next rebuild.
        ChangeFormation();
        AdjustFormationRotation();
        AdjustFormationDistance();

        // NPC guns taking
        DistributeGuns();

        // Update NPC count
        RemoveCharactersThatAreNotInZOC();


    }

    private void RemoveCharactersThatAreNotInZOC()
    {
        var npcInZOC = NPCUtils.GetAllNPCsInZone(colliderZOC, 1.1f);
        // Iterates over a copy so that removing from characters does not break the enumeration.
        List<GameObject> actualCharacters = new List<GameObject>(characters);
        foreach (var character in actualCharacters)
        {
            if (!npcInZOC.Contains(character))
            {
                characters.Remove(character);
                Debug.Log("Anchor point for non-existing NPC has been removed");
            }
        }
    }

    void ChangeFormation()
    {
        if (Input.GetKey(KeyCode.Alpha1))
        {
            formation = Formation.Circle;
        }
        if (Input.GetKey(KeyCode.Alpha2))
        {
            formation = Formation.HalfCircle;
        }

        // Rebuilds even when the formation is unchanged. Until key 1 or 2 is pressed, formation
        // holds the enum's default value.
        RecalculateFormationPositions(formation, cameraAngle);
    }

    float GetCameraAngleDeg()
    {
        Vector3 dir = Mouse.GetWorldPosition() - transform.position;
        // Atan2 gives -180..180. A cursor straight above the drone gives 90.
        return Mathf.Rad2Deg * Mathf.Atan2(dir.y, dir.x);
    }

    void RecalculateFormationPositions(Formation form, float cameraAngle)
    {
        // Commands are only allowed the client objects that hold the authority over the object.
        // _Therefore, you can user guards. instead of using sending commands from client conncetions
        // and calling its networking methods.
        if (!hasAuthority) return;

        // Every call destroys and recreates all anchors, so anchors always holds exactly
        // characters.Count entries in the same order.
        foreach (GameObject obj in anchors)
        {
            Destroy(obj);
        }

        anchors.Clear();
        int n = characters.Count;
        for (int i = 0; i < n; i++)
        {
            float angle = 0;
            // Circle: n=4 gives angles 0, 90, 180 and 270.
            if (form == Formation.Circle)
                angle = 360f / n * i;
            else if (form == Formation.HalfCircle)
            {
                if (n == 1)
                {
                    angle = 0f;
                }
                else if (n == 2)
                {
                    // Two NPCs sit at -60 and 60. The general formula below would push them to -90
                    // and 90.
                    angle = i == 0 ? -60f : 60f;
                }
                else
                {
                    // n=3 gives -90, 0 and 90, which spreads the NPCs across a half-circle
                    // centered on the facing direction.
                    angle = 180f / (n - 1) * i - 90f;
                }
            }

            // The -90 turns the up vector toward the camera angle. With cameraAngle 0 and angle 0,
            // (0,d) becomes (d,0), pointing right.
            Vector3 v = Quaternion.Euler(0, 0, angle + cameraAngle - 90) * new Vector3(0, distanceToNpc, 0);
            // Parenting to anchorCenter means that rotating it carries the anchors with it.
            GameObject anch = Instantiate(anchorPrefab, anchorCenter.transform);
            anch.transform.position = anchorCenter.transform.position + v;


            anchors.Add(anch);
        }
    }

    void AdjustFormationRotation()
    {
        // Right button is hold. In this case guns don't follow mouse cursor.
        if (Input.GetMouseButton(1))
        {
            return;
        }
        UpdateAnchorCenterRotation(cameraAngle);

    }

    void UpdateAnchorCenterRotation(float angle)
    {
        if (anchorCenter == null)
        {
            return;
        }

        anchorCenter.transform.rotation = Quaternion.Euler(0, 0, angle);
    }

    void AdjustFormationDistance()
    {

        bool distanceChanged = false;

        // The move is allowed only if it stays in range. At 11.5 scrolling up reaches 12, and at
        // 12 it is refused.
        if (Input.GetAxis("Mouse ScrollWheel") > 0f && MAX_DISTANCE_TO_NPC >= distanceToNpc + DISTANCE_TO_NPC_STEP)
        {
            distanceToNpc = distanceToNpc + DISTANCE_TO_NPC_STEP;
            distanceChanged = true;
        }
        else if (Input.GetAxis("Mouse ScrollWheel") < 0f && MIN_DISTANCE_TO_NPC <= distanceToNpc - DISTANCE_TO_NPC_STEP)
        {
            distanceToNpc = distanceToNpc - DISTANCE_TO_NPC_STEP;
            distanceChanged = true;
        }

        if (distanceChanged)
        {
            foreach (GameObject anch in anchors)
            {
                // Rescales each anchor along its direction from the drone's own position. An
                // anchor sitting exactly on that position stays there.
                Vector3 newPosition = (anch.transform.position - transform.position).normalized;
                anch.transform.position = newPosition * distanceToNpc + transform.position;
            }
        }
    }

    public void AddNpc(GameObject npc)
    {
        characters.Add(npc);
        // Marks this drone as the NPC's owner, then rebuilds so that a new anchor exists at the
        // NPC's index.
        npc.GetComponent<NPCController>().SetDroneOwner(gameObject);
        RecalculateFormationPositions(formation, cameraAngle);
    }

    public void RemoveNpc(GameObject npc)
    {
        characters.Remove(npc);
        npc.GetComponent<NPCController>().Free(gameObject);
        RecalculateFormationPositions(formation, cameraAngle);
    }

    public Vector3 GetTarget(GameObject npc)
    {
        if (npc.GetComponent<NPCController>().groundGunToTake != null)
        {
            // This NPC has the priority to take the gun
            return npc.GetComponent<NPCController>().groundGunToTake.transform.position;

        }
        // This relies on anchors matching the order of characters. For an NPC not in the list,
        // IndexOf returns -1 and the indexer throws.
        int nIndex = characters.IndexOf(npc);

        return anchors[nIndex].transform.position;

    }







    public List<GameObject> closestNodes
    {
        get
        {
            return _closestNodes;
        }
        set
        {
            _closestNodes = value;
        }
    }
    


    public NetworkIdentity PlayerId
    {
        get
        {
            return playerId;
        }
        set
        {
            playerId = value;
        }
    }





    [Command]
    public void Cmd_AssignLocalAuthority(GameObject drone, GameObject npc)
    {
        NetworkIdentity nIdent = npc.GetComponent<NetworkIdentity>();
        // Authority goes to the connection that owns the drone's parent, which must have a
        // NetworkIdentity.
        NetworkIdentity dIdent = drone.transform.parent.GetComponent<NetworkIdentity>();
        nIdent.AssignClientAuthority(dIdent.connectionToClient);
    }

    [Command]
    public void Cmd_RemoveLocalAuthority(GameObject npc)
    {
        NetworkIdentity nIdent = npc.GetComponent<NetworkIdentity>();
        NetworkConnection nConn = nIdent.clientAuthorityOwner;
        nIdent.RemoveClientAuthority(nConn);
    }


    [Command]
    private void Cmd_RecalculateFormationPositions(Formation formation, float cameraAngle)
    {
        // Runs on the server and fans out to all clients. On each client the local rebuild returns
        // early unless that client has authority.
        Rpc_RecalculateFormationPositions(formation, cameraAngle);
    }

    [ClientRpc]
    private void Rpc_RecalculateFormationPositions(Formation formation, float cameraAngle)
    {
        RecalculateFormationPositions(formation, cameraAngle);
    }


    [Command]
    public void Cmd_AddNpc(GameObject npc)
    {
        // Every client runs AddNpc, keeping each copy of characters in step.
        Rpc_AddNpc(npc);
    }



    [ClientRpc]
    private void Rpc_AddNpc(GameObject npc)
    {
        AddNpc(npc);
    }


    [Command]
    public void Cmd_RemoveNpc(GameObject npc)
    {
        Rpc_RemoveNpc(npc);
    }
    [ClientRpc]
    private void Rpc_RemoveNpc(GameObject npc)
    {
        RemoveNpc(npc);
    }




    // Assign higher-level Ground Guns in the zone to NPCs with weaker guns
    private void DistributeGuns()
    {
        // Clears every earlier assignment first, so an NPC loses its target once the gun leaves
        // the zone or is given to another NPC.
        characters.Select(x => x.GetComponent<NPCController>()).ToList().ForEach(x => x.groundGunToTake = null);
        // Highest level first, so sortedGuns[0] is always the best gun left.
        List<GroundGun> sortedGuns = NPCUtils.GetAllInZone<GroundGun>(colliderZOC).OrderByDescending(x => x.actualGun.GetComponent<ActualGun>().level).ToList();

        // Groups NPCs by current gun level, weakest group first.
        var groupedNPC = characters.Select(x => x.GetComponent<NPCController>()).GroupBy(x => x.GunLevel()).OrderBy(x => x.Key).ToList();

        foreach (var levelGroup in groupedNPC)
        {
            if (sortedGuns.Count == 0) break;
            if (levelGroup.Key >= sortedGuns[0].actualGun.GetComponent<ActualGun>().level) continue;
            List<NPCController> npcs = levelGroup.ToList();
            foreach (var npc in npcs)
            {
                // Stops all assignment once the guns run out or the best remaining gun is no
                // better than this group's level.
                if (sortedGuns.Count == 0 || levelGroup.Key >= sortedGuns[0].actualGun.GetComponent<ActualGun>().level) return;
                // Find closest Ground Gun
                GroundGun closestGroundGun = sortedGuns.Where(x => x.actualGun.GetComponent<ActualGun>().level > levelGroup.Key).OrderBy(x => (x.transform.position - npc.transform.position).magnitude).First();

                // Each NPC gets the nearest gun above its level, removed so no gun is given twice.
                // Example: two level-1 NPCs and guns of levels 3 and 2 each get one, nearest
                // chosen first.
                npc.groundGunToTake = closestGroundGun;
                sortedGuns.Remove(closestGroundGun);
            }
        }
        
    }


    // Shoot from all NPC Guns
    void ShootNPCGuns()
    {
        // While the left button is held, every NPC is asked to fire each frame. TryShoot decides
        // whether a shot happens.
        if (Input.GetMouseButton(0))
        {
            List<NPCController> npcs = characters.Select(x => x.GetComponent<NPCController>()).ToList();
            foreach (NPCController npc in npcs)
            {
                npc.TryShoot();
            }
        }
    }


    // Get Drone NPC characters 
    public List<GameObject> GetCharacters()
    {
        return characters;
    }


    public void SetSkin(int playerNumber)
    {
        SpriteRenderer rend = anchorCenter.transform.Find("DroneSprite").gameObject.GetComponent<SpriteRenderer>();
        // playerNumber is 1-based, so player 1 uses skins[0].
        rend.sprite = skins[playerNumber - 1];
    }

    public void GameOver()
    {
        isGameOver = true;
    }
}
