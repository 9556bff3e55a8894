/*
 * Builds a visibility graph over all objects tagged PathNode and answers path queries on it. Start
 * links node pairs closer than distanceTreshold when a 2D raycast from one node first hits a
 * PathNode. FindPath searches those edges, and the nearest-node helpers use the same raycast test
 * to choose entry points from a world position. The node array is static, so the static helpers
 * depend on Start having run.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;

public partial class PathFinding : MonoBehaviour {

	/// <summary>
	/// Rays only test colliders on these layers; anything on other layers is ignored.
	/// </summary>
	private static string[] layerMasks = {"Objects", "Nodes", "Water"};
	public float distanceTreshold;
	/// <summary>
	/// Shared by all instances and replaced by each Start call.
	/// </summary>
	private static GameObject[] nodes;
	private static System.Random rnd = new System.Random();

	void Start () {
		nodes = GameObject.FindGameObjectsWithTag("PathNode");	
		for (int i = 0; i < nodes.Length; i++)
		{
			for (int j = 0; j < nodes.Length; j++)
			{
				if (i != j)
				{
					var line = (Vector2)nodes[j].transform.position - (Vector2)nodes[i].transform.position;
					if (line.magnitude < distanceTreshold)
					{
						// The origin node's own collider is switched off so the ray cannot hit it
						// first.
						nodes[i].GetComponent<Collider2D>().enabled = false;
						// The edge goes to whichever PathNode the ray hits first, which may be a
						// node lying between nodes[i] and nodes[j].
						RaycastHit2D hit = Physics2D.Raycast(nodes[i].transform.position, line, distanceTreshold, LayerMask.GetMask(layerMasks));

						if (hit && hit.collider.CompareTag("PathNode"))
						{
							// The edge cost is the straight distance to the node actually hit.
							float dist = (hit.transform.position - nodes[i].transform.position).magnitude;
							nodes[i].GetComponent<Node>().AddConnection(hit.collider.gameObject, dist);
						}
						nodes[i].GetComponent<Collider2D>().enabled = true;
					}
				}
			}
		}	
	}
	
	public static List<GameObject> FindPath(GameObject start, GameObject goal)
	{
		List<PathNode> open = new List<PathNode>();
		List<PathNode> closed = new List<PathNode>();

		open.Add(new PathNode(start, 0, null, HeuristicCost(start, goal)));
		PathNode final = null;

		while (open.Count > 0)
		{
			// Picks the open entry closest to the goal in a straight line, ignoring the cost
			// already travelled.
			PathNode current = open.OrderBy(x => x.heuristic).First();
			if (current == null)
			{
				break;
			}
			open.Remove(current);

			if (current.node.Equals(goal))
			{
				final = current;
				break;
			}

			Node currentNode = current.node.GetComponent<Node>();
			
			foreach (KeyValuePair<GameObject, float> connection in currentNode.connections)
			{
				float costToNeighbour = current.curCost + connection.Value;
				float heuristic = HeuristicCost(connection.Key, goal);

				// Nodes that have already been expanded are never reopened.
				if (closed.Where(x => x.node.Equals(connection.Key)).Count() > 0)
					continue;

				PathNode newNode = open.Where(x => x.node.Equals(connection.Key)).FirstOrDefault();
				if (newNode != null)
				{
					// The heuristic is fixed per node, so this replaces the entry only when the
					// new route costs less.
					if(newNode.Estimate > costToNeighbour + heuristic)
					{
						newNode.parent = current;
						newNode.node = connection.Key;
						newNode.curCost = costToNeighbour;
						newNode.heuristic = heuristic;
					}
				}
				else
				{
					open.Add(new PathNode(connection.Key, costToNeighbour, current, heuristic));
				}
			}
			closed.Add(current);
		}
		List<GameObject> finalPath = new List<GameObject>();
		if (final != null)
			for (PathNode curNode = final; curNode != null; curNode = curNode.parent)
			{
				finalPath.Add(curNode.node);
			}
			
		return finalPath;
	}


	static private float HeuristicCost(GameObject current, GameObject goal)
	{
		return (goal.transform.position - current.transform.position).magnitude;
	}

	static public GameObject GetClosestNode(Vector3 pos)
	{
		GameObject closestNode = null;
		float curClosestDistance = float.MaxValue;
		foreach (var o in nodes)
		{
			var line = (Vector2)o.transform.position - (Vector2)pos;
			// Nodes farther than the best match so far are skipped without casting a ray.
			if (line.magnitude > curClosestDistance)
				continue;

			RaycastHit2D hit = Physics2D.Raycast(pos, line, line.magnitude, LayerMask.GetMask(layerMasks));

			// Node o is accepted when the first masked hit is any PathNode, which need not be o
			// itself.
			if (hit && hit.collider.CompareTag("PathNode"))
			{
				closestNode = o;
				curClosestDistance = line.magnitude;
			}
		}

		return closestNode;
	}

	static public List<GameObject> GetClosestNodes(Vector3 pos, int num)
	{
		List<GameObject> closestNodes = new List<GameObject>();
		
		List<GameObject> listOfNodes = new List<GameObject>(nodes);
		// Repeats the nearest search and removes each pick; when no remaining node passes the
		// test, null is added, so the list still reaches num entries.
		while (closestNodes.Count < num)
		{
			GameObject closestNode = null;
			float curClosestDistance = float.MaxValue;
			foreach (var o in listOfNodes)
			{
				var line = (Vector2)o.transform.position - (Vector2)pos;
				if (line.magnitude > curClosestDistance)
					continue;

				RaycastHit2D hit = Physics2D.Raycast(pos, line, line.magnitude, LayerMask.GetMask(layerMasks));

				if (hit && hit.collider.CompareTag("PathNode"))
				{
					closestNode = o;
					curClosestDistance = line.magnitude;
				}
			}
			closestNodes.Add(closestNode);
			listOfNodes.Remove(closestNode);
		}

		return closestNodes;
	}

	static public GameObject GetRandomNode()
	{
		// Next(n) returns 0 to n-1, a valid index.
		int i = rnd.Next(nodes.Length);
		return nodes[i];
	}

	// Update is called once per frame
	void Update () 
	{
		// Draws every stored edge in green each frame as a debug line.
		foreach (var o in nodes)
		{
			foreach (var pair in o.GetComponent<Node>().connections)
			{
				Debug.DrawLine(o.transform.position, pair.Key.transform.position, Color.green);
			}
		}
	}
}
