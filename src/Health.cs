/*
 * Tracks hit points for a networked character, keeps its health bar floating unrotated above it,
 * and handles death for both NPCs and drones. Damage enters through Cmd_TakeDamage on the server,
 * which forwards it to every client through Rpc_TakeDamage, so each client updates its own health
 * and bar. A hit that leaves health above zero shrinks the green bar. A lethal hit hides the bar
 * and either strips an NPC of colliders, movement and gun, or blows up a drone, frees its
 * characters and lowers the GameManager's alive count.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public partial class Health : NetworkBehaviour
{
    public int maxHealth = 10;
    public GameObject healthbar;
    /// <summary>
    /// Bar position relative to the character with the character's rotation removed, so the bar
    /// keeps the same world offset however the character turns.
    /// </summary>
    private Vector3 offset;
    /// <summary>
    /// Not a synchronized field; each client changes it only through Rpc_TakeDamage.
    /// </summary>
    int health;

    Transform green;
    Transform red;

    void Start()
    {
        health = maxHealth;

        //Maintain spacing vector between healthbar and character
        float z = -this.transform.rotation.eulerAngles.z;
        // Rotating by minus the character's z angle undoes its starting rotation, giving the
        // offset as it would be for an unrotated character.
        offset = Quaternion.Euler(0, 0, z) * (healthbar.transform.position - this.transform.position);

        //Shortcut to child transforms.
        green = healthbar.transform.Find("Green");
        red = healthbar.transform.Find("Red");

        //Update health bar to current health (should be max health)
        green.transform.localScale = new Vector3(1, 1, 1);
    }
    void Update()
    {
        //Keep healthbar above player and unrotated
        healthbar.transform.rotation = Quaternion.Euler(0, 0, 0);
        healthbar.transform.position = this.transform.position + offset;
        
        if (!hasAuthority) return;
    }
    void FixedUpdate() {
        healthbar.transform.rotation = Quaternion.Euler(0, 0, 0);
        healthbar.transform.position = this.transform.position + offset;
    }
    [Command]
    public void Cmd_TakeDamage(int damage)
    {
        // Negative damage is ignored, so the command cannot heal.
        if (damage < 0)
            return;
        Rpc_TakeDamage(damage);
    }
    [ClientRpc]
    void Rpc_TakeDamage(int damage)
    {
        DroneController drone = GetComponent<DroneController>();
        // Prevent collision response when dying

        if (drone != null && drone.isGameOver)
            return;

        // Worked example with maxHealth 10 and health 10: damage 3 leaves 7, the green bar scales
        // to 0.7 and shifts left by 0.15, half the lost fraction, so a bar one local unit wide
        // keeps its left edge in place. Damage equal to or above the remaining health goes to the
        // death branch without changing health.
        if (health - damage > 0)
        {
            health -= damage;
            float percent = (float)health / (float)maxHealth;
            float percentDamageTaken = (float)damage / (float)maxHealth;

            green.transform.localScale = new Vector3(percent, 1, 1);
            green.transform.localPosition -= new Vector3(percentDamageTaken * 0.5f, 0, 0);
        }
        else
        {
            healthbar.SetActive(false);
            NPCController npc = GetComponent<NPCController>();

            if (npc != null && !npc.IsDead)
            {
                transform.Find("Sprite").GetComponent<Animator>().SetTrigger("LD");
                //Authority transfer
                if (npc.GetDroneOwner() != null)
                {
                    DroneController d = npc.GetDroneOwner().GetComponent<DroneController>();
                    //Destroy and remove authority on client
                    if (d.hasAuthority)
                    {
                        // Only the client holding authority over the drone sends these commands,
                        // so the release is requested once rather than from every client.
                        d.Cmd_RemoveLocalAuthority(npc.gameObject);
                        d.Cmd_RemoveNpc(npc.gameObject);

                        npc.GetComponent<NPCController>().Free(d.gameObject);
                        npc.GetComponent<NPCController>().groundGunToTake = null;
                    }
                }
                CapsuleCollider2D capsuleCollider2D = npc.GetComponent<CapsuleCollider2D>();
                if (capsuleCollider2D != null) {
                    Destroy(capsuleCollider2D);
                }
                CircleCollider2D circleCollider2D = npc.GetComponent<CircleCollider2D>();
                if (circleCollider2D != null) {
                    Destroy(circleCollider2D);
                }

                GameObject zone = npc.transform.Find("InfluenceCollider").gameObject;
                Destroy(zone);

                GameObject nose = npc.transform.Find("Nose").gameObject;
                Destroy(nose);

                npc.GetComponent<NPCController>().IsDead = true;
                Destroy(npc.GetComponent<Movement>());

                //Detach Gun
                if (npc.Gun != null)
                {
                    // The held gun is dropped as a ground gun of the same level at the NPC's
                    // position.
                    npc.Cmd_InstantiateGroundGun(npc.Gun.level, transform.position);
                }

            }
            else if (drone != null && !drone.IsDead && !drone.isGameOver)
            {
                drone.IsDead = true;
                drone.transform.Find("Explosion").GetComponent<Animator>().SetTrigger("Explode");
                drone.transform.Find("Explosion").GetComponent<AudioSource>().Play();


                //Remove characters one by one.
                List<NPCController> nPCControllers = new List<GameObject>(drone.GetCharacters()).Select(x => x.GetComponent<NPCController>()).ToList();
                foreach (NPCController character in nPCControllers)
                {
                    drone.RemoveNpc(character.gameObject);
                    if (drone.hasAuthority)
                        drone.Cmd_RemoveLocalAuthority(character.gameObject);
                }

                Destroy(drone.GetComponent<CircleCollider2D>());
                DestroyImmediate(drone.GetComponentInChildren<ZoneOfInfluence>().GetComponent<CircleCollider2D>());
                DestroyImmediate(drone.GetComponentInChildren<ZoneOfInfluence>().GetComponentInChildren<CircleCollider2D>());
                Destroy(drone.anchorCenter);
                Destroy(drone.GetComponent<NetworkTransformChild>());

                drone.GetComponentInChildren<ZoneOfInfluence>().GetComponent<SpriteRenderer>().enabled = false;

                drone.transform.Find("Grenade").gameObject.SetActive(false);

                //Find GameManager
                GameObject gameManager = GameObject.Find("GameManager");
                int ps = gameManager.GetComponent<GameManager>().PlayersAlive;
                gameManager.GetComponent<GameManager>().DecrementPlayersAliveCount();

            }
        }
    }
}
