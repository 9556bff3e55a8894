/*
 * Decides how a free NPC moves: a leader wanders along paths to random nodes, a follower keeps a
 * slot near its leader while spreading from neighbours, and an NPC facing a drone shoots and
 * flees. Group links live in leader, followers and distanceFromLeader. Every NPC starts as its own
 * leader with no followers, and only leaders gather followers. Another component picks which
 * method runs each physics step, and Reset clears the path so the next Do plans a new one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public partial class NPCAI : MonoBehaviour
{
    public float minWhiskerLength;
    public float neighborMinDistance;

	/// <summary>
	/// Equal to this object when the NPC leads itself.
	/// </summary>
	public GameObject leader {
        get {
            return _leader;
        }

        set {
            _leader = value;
        }
    }

    public List<GameObject> followers {
        get {
            return _followers;
        }
    }

    /// <summary>
    /// Offset from the leader's position that this follower aims for.
    /// </summary>
    public Vector3 distanceFromLeader {
        get {
            return _distanceFromLeader;
        }

        set {
            _distanceFromLeader = value;
        }
    }

    public GameObject enemyDrone {
        get {
           return _enemyDrone;
        }
        set {
            _enemyDrone = value;
        }
    }

    private GameObject _leader;
    private GameObject _enemyDrone;
    private List<GameObject> _followers;
    private List<GameObject> closestNodes;
    private List<GameObject> path;
    private Vector3 _distanceFromLeader;
    private Vector3 oldPosition;
    /// <summary>
    /// Found once in Awake, so only drones already present then are avoided when choosing a start
    /// node.
    /// </summary>
    private GameObject[] drones;

    private CircleCollider2D groupCollider;
    private NPCController npcController;

    private bool _isWandering;
    private Movement movement;
    /// <summary>
    /// Position in path of the next node to reach; walked downward from the last element, with -1
    /// meaning no path.
    /// </summary>
    private int index;

    public void Awake()
    {
        oldPosition = transform.position;
        drones = GameObject.FindGameObjectsWithTag("Drone");
        npcController = GetComponent<NPCController>();
        movement = GetComponent<Movement>();
        _enemyDrone = null;
        index = -1;
        _leader = this.gameObject;
        _followers = new List<GameObject>();
        _isWandering = false;
    }


    public void Do()
    {
        if(this.gameObject.name == "Bugged") {
            Debug.Log(this.gameObject.name);
        }
        //il n'y a pas de chemin prévu
        if(index < 0) {

            //on calcule le chemin à partir du noeud le plus proche
            closestNodes = PathFinding.GetClosestNodes(movement.Position, 5);
            // Keeps the last of the five nearest nodes that no drone lists among its closest
            // nodes; if every one is taken, falls back to the nearest node.
            GameObject position = null;
            foreach(GameObject node in closestNodes) {
                bool ok = true;
                foreach(GameObject drone in drones) {
                    List<GameObject> droneNodes = drone.GetComponent<DroneController>().closestNodes;
                    foreach(GameObject droneNode in droneNodes) {
                        if(droneNode == node) {
                            ok = false; //node interdit
                            break;
                        }

                    }
                    if(!ok) {
                        break;
                    }

                }
                if(ok) {
                    position = node;
                }
            }
            if(position == null) {
                position = PathFinding.GetClosestNode(movement.Position);
            }

            GameObject randomNode = PathFinding.GetRandomNode();
            // A path with no nodes sets index to -1, so the next call plans again.
            path = PathFinding.FindPath(position, randomNode);
            index = path.Count - 1;
        }
        //On a un chemin , on go vers le point
        if(index >= 0 && path != null && index < path.Count) {
            // Seek reports arrival; only then does index move on to the next node.
            Vector3 nodePosition = path[index].transform.position;
            bool reach = Kinematic.Seek(movement, nodePosition);
            Rotation.KinematicAlign(movement, nodePosition - movement.Position);
            if(reach) {
                index--;
            }
            
        }

        // A position unchanged since the previous call drops the path, so the next call replans.
        if(movement.Position == oldPosition) {
            Reset();
        }
        else {
            oldPosition = movement.Position;
        }
       
        if(this.gameObject.name == "Bugged") {
            Debug.Log(this.gameObject.name);
        }
    }

    /// <summary>
    /// Shoots if armed, then moves away from the enemy drone while facing it.
    /// </summary>
    public void Defend()
    {
        if(npcController.Gun != null)
        {
            npcController.Gun.Shoot();
        }

       Kinematic.Flee(movement, _enemyDrone.transform.position);
       Rotation.KinematicAlign(movement, _enemyDrone.transform.position - movement.Position);
    }

    public void GoToGun()
    {
        Vector3 npcPos = npcController.groundGunToTake.gameObject.transform.position;

        Kinematic.Seek(movement, npcPos);
        Rotation.KinematicAlign(movement, npcPos - movement.Position);
    }

    /// <summary>
    /// Aims at the leader's position plus this NPC's offset, bent by the wall whisker, and
    /// separates from neighbours on the way.
    /// </summary>
    public void Follow()
    {
        Vector3 leaderPosition = _leader.transform.position + _distanceFromLeader;
        Vector3 directionToLeader = leaderPosition - movement.Position;

        Debug.DrawLine(movement.Position, _leader.transform.position, Color.black);

        //si l'entity est trop proche d'un mur on essait d'aller ailleurs
        leaderPosition = MovementHelper.AvoidWall(directionToLeader.normalized, movement, leaderPosition, minWhiskerLength);

        //Séparate de nos voisins
        if(npcController.groundGunToTake != null) {
            leaderPosition = npcController.groundGunToTake.transform.position;
        }
        else {
            Separate(leaderPosition);
        }

        // Faces the raw direction to the slot, computed before wall avoidance.
        Rotation.KinematicAlign(movement, directionToLeader);

        //si il est trop loin on le libere
        if(directionToLeader.magnitude > 20.0f)
        {
            // Beyond 20 units from its slot the NPC leaves the group: removed from the leader's
            // list, it leads itself and plans a fresh path.
            _leader.GetComponent<NPCAI>().followers.Remove(this.gameObject);
            _leader = this.gameObject;
            Reset();
        }


    }

    public void TakeGun(GroundGun groundGun)
    {
        // Only a gun of higher level than the current one is claimed; with no gun the current
        // level is 0.
        if(npcController.GunLevel() < groundGun.actualGun.GetComponent<ActualGun>().level)
        {
            npcController.groundGunToTake = groundGun;
        }
        
    }

    /// <summary>
    /// Averages the vectors to the leader and to group members closer than neighborMinDistance,
    /// then moves the opposite way; with none close it arrives at target. This NPC is itself in the
    /// list, adding a zero vector but counting in the divisor. Example: distance 2, leader 1 unit
    /// ahead on x, one follower 0.5 ahead, 2 followers: (1.5,0)/3 = (0.5,0), so it arrives 0.5
    /// units behind.
    /// </summary>
    void Separate(Vector3 target)
    {
        Vector3 distance = Vector3.zero;
        NPCAI leaderScript = _leader.GetComponent<NPCAI>();
        Vector3 dist = _leader.transform.position - movement.Position;
        if(dist.magnitude < neighborMinDistance) {
            distance += dist;
        }
        if(leaderScript.followers.Count > 0) {
            foreach(var follower in leaderScript.followers) {
                dist = follower.transform.position - transform.position;
                if(dist.magnitude < neighborMinDistance) {
                    distance += dist;
                }
            }
            distance /= (leaderScript.followers.Count + 1);
        }
        distance *= -1;

        if(distance != Vector3.zero)
        {
            Kinematic.Arrive(movement, movement.Position + distance);
        }
        else
        {
            //sinon tt le monde se suit mais on va à une position différente du leader sinon on rentre en collision avec lui
            Kinematic.Arrive(movement, target);
        }
    }

    /// <summary>
    /// Setting index to -1 makes the next Do plan a new path.
    /// </summary>
    internal void Reset() {
        index = -1;
    }
}
