/*
 * Damages its object over time while it is outside the "DangerMask" trigger, and only on the peer
 * with authority. Leaving the trigger starts a timer and entering it stops the damage; each
 * elapsed damageTickTime sends one damage command to Health.
 */
using UnityEngine;
using UnityEngine.Networking;

public class StormDamageable : NetworkBehaviour
{
    public float damageTickTime = 2f;
    public int damagePerTick = 1;

    /// <summary>
    /// Time accumulated toward the next tick. It is reset on every exit and entry, so the first hit
    /// comes one full tick after leaving.
    /// </summary>
    private float damageTimer;
    private bool isOut;

    private Health health;
    private MapController mc;

	// Use this for initialization
	void Awake ()
    {
        damageTimer = 0f;
        isOut = false;
        health = GetComponent<Health>();
        mc = FindObjectOfType<MapController>();
	}
	
	// Update is called once per frame
	public void Update ()
    {
		if (!hasAuthority)
        {
            return;
        }

        if (isOut)
        {
            damageTimer += Time.deltaTime;
            // A loop rather than an if, so a long frame still pays every tick it spans. For
            // example, 4.5 s with a 2 s tick deals two hits and leaves 0.5.
            while (damageTimer >= damageTickTime)
            {
                damageTimer -= damageTickTime;
                // Damage grows as rounds advance. For example, with damagePerTick 1, mResizeRounds
                // 5 and CurrentRound 2, each tick deals 1 × (5 − 2 + 1) = 4.
                health.Cmd_TakeDamage((damagePerTick)*(mc.mResizeRounds-mc.CurrentRound+1));
            }
        }
	}
    public void OnTriggerExit2D(Collider2D other){
        if (!hasAuthority)
        {
            return;
        }

        if(other.CompareTag("DangerMask")){
            isOut = true;
            damageTimer = 0;
        }
    }

    public void OnTriggerEnter2D(Collider2D other)
    {
        if (!hasAuthority)
        {
            return;
        }

        if (other.CompareTag("DangerMask"))
        {
            isOut = false;
            damageTimer = 0;
        }
    }
    void UNetVersion()
    {
    }
    #region SyncVar Boilerplate

    public override bool OnSerialize(NetworkWriter writer, bool forceAll)
    {
        bool isDirty = default(bool);
        return isDirty;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
    }
    #endregion
}
