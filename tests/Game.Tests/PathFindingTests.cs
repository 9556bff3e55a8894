/*
 * Builds four path nodes by hand and checks two things: FindPath returns the route goal first, and
 * a node with only an outgoing link cannot be reached.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PathFindingTests : Play
{
    [Fact]
    public void FindPathRunsFromGoalBackToStartAlongLinks()
    {
        GameObject[] nodes = Enumerable.Range(0, 4).Select(i =>
        {
            var node = new GameObject("N" + i);
            node.transform.position = new Vector3(i * 10, 0, 0);
            node.AddComponent<Node>();
            return node;
        }).ToArray();
        runner.Frame();
        nodes[0].GetComponent<Node>().AddConnection(nodes[1], 10);
        nodes[1].GetComponent<Node>().AddConnection(nodes[2], 10);
        // Node 3 links to node 2, but no node links to node 3.
        nodes[3].GetComponent<Node>().AddConnection(nodes[2], 10);

        // The route from 0 to 2 comes back goal first: 2, 1, 0.
        Assert.Equal(new[] { nodes[2], nodes[1], nodes[0] }, PathFinding.FindPath(nodes[0], nodes[2]));
        Assert.Empty(PathFinding.FindPath(nodes[0], nodes[3]));
    }
}
