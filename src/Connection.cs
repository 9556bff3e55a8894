/*
 * Plain record for one step of a graph search: the node reached, the cost accumulated to reach it,
 * the node it was reached from and the estimated remaining cost, each exposed as a get/set
 * property over a private field.
 */
using UnityEngine;

public partial class Connection
{

	private GameObject _node;
	private float _costSoFar;
	private GameObject _cameFrom;
	private float _estimatedHeuristicCost;
	
	/// <summary>
	/// The constructor fills all four fields at once; the setters allow later updates.
	/// </summary>
	public Connection(GameObject node, float costSoFar, GameObject cameFrom, float estimatedHeuristicCost)
	{
		_node = node;
		_costSoFar = costSoFar;
		_cameFrom = cameFrom;
		_estimatedHeuristicCost = estimatedHeuristicCost;
	}

	public GameObject node
	{
		get
		{
			return _node;;
		}
		set
		{
			_node = value;
		}
	}
	
	public float costSoFar
	{
		get
		{
			return _costSoFar;
		}
		set
		{
			_costSoFar = value;
		}
	}
	
	public GameObject cameFrom
	{
		get
		{
			return _cameFrom;
		}
		set
		{
			_cameFrom = value;
		}
	}

	public float estimatedHeuristicCost
	{
		get
		{
			return _estimatedHeuristicCost;
		}
		set
		{
			_estimatedHeuristicCost = value;
		}
	}
}
