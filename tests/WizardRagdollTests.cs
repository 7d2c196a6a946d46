/*
 * Checks the spawned wizard ragdoll on its own: a launched doll must hang together as one body,
 * land on a floor and come to rest, and its bonk counter must treat near-simultaneous hits as one
 * impact. The first test builds a floor, spawns the doll with a launch vector and steps physics
 * frame by frame. The second test switches gravity off so that only its own Bonk calls reach the
 * counter, and restores gravity in a finally block.
 */
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("engine")]
public class WizardRagdollTests
{
    [Fact]
    public void SpawnedDollFallsOntoTheFloorInOnePiece()
    {
        UnityEngine.PlayerLoop.Reset();
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0, -0.5f, 0);
        // The box's centre is at y -0.5 and it is 1 unit tall, so its top face is at y 0.
        floor.AddComponent<BoxCollider>().size = new Vector3(40, 1, 40);

        // The later checks treat the (2, 3, 0) vector as a launch: the torso must rise at least
        // 0.2 above its start and end past x 0.5.
        var doll = WizardRagdoll.Spawn(new Vector3(0, 2, 0), Quaternion.identity, Color.blue, Color.yellow, new Vector3(2, 3, 0), null);
        var bodies = doll.GetComponentsInChildren<Rigidbody>();
        // Six bodies are expected, and each needs its own collider and a RagdollBonk that points
        // back to this doll.
        Assert.Equal(6, bodies.Length);
        Assert.Contains(doll.Torso, bodies);
        Assert.All(bodies, b => Assert.Same(doll, b.GetComponent<RagdollBonk>().doll));
        Assert.All(bodies, b => Assert.NotNull(b.GetComponent<Collider>()));
        Assert.True(doll.Head.position.y > doll.Torso.position.y);

        float startY = doll.Torso.position.y, peak = startY;
        for (int i = 0; i < 240; i++)
        {
            UnityEngine.PlayerLoop.Step(1);
            peak = Mathf.Max(peak, doll.Torso.position.y);
            // Together all the way: no part strays from the torso.
            Assert.All(bodies, b => Assert.True(Vector3.Distance(b.position, doll.Torso.position) < 1.5f, b.name + " strayed"));
        }
        Assert.True(peak > startY + 0.2f, "thrown upward");
        Assert.True(doll.Torso.position.x > 0.5f, "thrown sideways");
        // Landed and at rest on the floor, with the landing bonked.
        Assert.All(bodies, b => Assert.InRange(b.position.y, -0.05f, 1.6f));
        Assert.True(doll.Torso.linearVelocity.magnitude < 0.8f, "torso still moving " + doll.Torso.linearVelocity);
        Assert.True(doll.Bonks >= 1);
    }

    [Fact]
    public void BonkCountsOneImpactPerHitAboveThreshold()
    {
        UnityEngine.PlayerLoop.Reset();
        // The doll floats at height 50 with no floor under it, so nothing but the explicit calls
        // below can bonk.
        Physics.gravity = Vector3.zero;
        try
        {
            var doll = WizardRagdoll.Spawn(new Vector3(0, 50, 0), Quaternion.identity, Color.red, Color.green, Vector3.zero, null);
            UnityEngine.PlayerLoop.Step(30);
            doll.Bonk(WizardRagdoll.BonkSpeed * 0.5f);
            Assert.Equal(0, doll.Bonks);
            // Several parts hitting in one impact make one bonk.
            doll.Bonk(6f); doll.Bonk(8f); doll.Bonk(5f);
            Assert.Equal(1, doll.Bonks);
            // Thirty frames apart, the next hit is expected to count as a new impact.
            UnityEngine.PlayerLoop.Step(30);
            doll.Bonk(6f);
            Assert.Equal(2, doll.Bonks);
        }
        finally { Physics.gravity = new Vector3(0, -9.81f, 0); }
    }
}
