/*
 * Search record for FindPath: the graph node, the cost from the start, a parent link used to
 * rebuild the path, and the remaining-cost heuristic.
 */
using UnityEngine;

public partial class PathNode 
{
	public PathNode (GameObject node, float cost, PathNode parent, float heuristic = 0.0f)
	{
		this.node = node;
		this.curCost = cost;
		this.parent = parent;
		this.heuristic = heuristic;
	}

	public GameObject node;
	public float curCost;
	public PathNode parent;
	public float heuristic;

	/// <summary>
	/// Total estimate, for example cost 4 plus heuristic 3 gives 7.
	/// </summary>
	public float Estimate
	{
		get
		{
			return curCost + heuristic;
		}
	}
}
