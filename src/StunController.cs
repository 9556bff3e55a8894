/*
 * Keeps an NPC stunned for a set time. Once SetNPC supplies the target, it adds up frame time and,
 * after StunDuration seconds, sets the NPC back to Normal and destroys its own GameObject.
 */
using UnityEngine;
using UnityEngine.Networking;

public class StunController : MonoBehaviour {
    public float StunDuration;
    private float _StunTimer;
    private NPCController _NPC;
    // Use this for initialization
    void Awake () {
        _StunTimer = 0;
    }
    // Update is called once per frame
    void Update () {
        // Nothing is counted until SetNPC has been called.
        if(_NPC != null)
        {
            _StunTimer += Time.deltaTime;
            if (_StunTimer >= StunDuration)
            {
                _NPC.ChangeStatus(NPCController.Status.Normal);
                // This destroys the whole object carrying the component, not just the script.
                Destroy(gameObject);
            }
        }
    }

    public void SetNPC(NPCController npc)
    {
        _NPC = npc;
    }
}
