/*
 * Holds one path node's outgoing edges, mapping each neighbour object to the distance to it.
 * PathFinding fills the map and reads it during search.
 */
using System.Collections.Generic;
using UnityEngine;


public partial class Node : MonoBehaviour {
	private Dictionary<GameObject, float> _connections;

	// Use this for initialization
	void Start () 
	{
		_connections = new Dictionary<GameObject, float>();
	}

	public void AddConnection(GameObject node, float cost)
	{
		// Adding a neighbour that is already present throws, and the exception is swallowed, so
		// the first cost stored for that neighbour is kept.
		try
		{
			connections.Add(node, cost);
		}
		catch{}
	}

	public Dictionary<GameObject, float> connections
	{
		get
		{
			return _connections;
		}
	}
}
