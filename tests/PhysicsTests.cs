using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>The engine stand-in's physics (queries, bodies, character controller) and camera projection.</summary>
[Collection("engine")]
public class PhysicsTests
{
    public class Hits : MonoBehaviour
    {
        public readonly List<string> log = new List<string>();
        public Collision last;
        void OnCollisionEnter(Collision c) { log.Add("enter " + c.collider.name); last = c; }
        void OnTriggerEnter(Collider c) => log.Add("tenter " + c.name);
        void OnTriggerExit(Collider c) => log.Add("texit " + c.name);
        void OnControllerColliderHit(ControllerColliderHit h) => log.Add("cc " + h.collider.name);
    }

    static T Make<T>(string name, Vector3 pos) where T : Collider
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        return go.AddComponent<T>();
    }

    [Fact]
    public void QueriesHitBoxSphereAndCapsuleHonouringTriggers()
    {
        PlayerLoop.Reset();
        var box = Make<BoxCollider>("box", Vector3.zero); box.size = new Vector3(2, 2, 2);
        var ball = Make<SphereCollider>("ball", new Vector3(5, 0, 0)); ball.isTrigger = true;
        Make<CapsuleCollider>("pill", new Vector3(-5, 0, 0));

        Assert.True(Physics.Raycast(new Vector3(0, 5, 0), Vector3.down, out var h, 10f, ~0, QueryTriggerInteraction.Ignore));
        Assert.Equal(4f, h.distance, 3);
        Assert.Equal(Vector3.up, h.normal);
        // A sphere passing 0.3 from the box's top edge touches it where (y-1)^2 + 0.3^2 = 0.5^2.
        Assert.True(Physics.SphereCast(new Vector3(1.3f, 5, 0), 0.5f, Vector3.down, out h, 10f, ~0, QueryTriggerInteraction.Ignore));
        Assert.Equal(3.6f, h.distance, 3);
        Assert.True(Physics.Raycast(new Vector3(-5, 0, 5), Vector3.back, out h, 10f, ~0, QueryTriggerInteraction.Ignore));
        Assert.Equal("pill", h.collider.name);
        Assert.Equal(4.5f, h.distance, 3);

        Assert.False(Physics.Raycast(new Vector3(5, 5, 0), Vector3.down, 10f, ~0, QueryTriggerInteraction.Ignore));
        Assert.True(Physics.Raycast(new Vector3(5, 5, 0), Vector3.down, out h, 10f, ~0, QueryTriggerInteraction.Collide));
        Assert.Same(ball, h.collider);
        Assert.Empty(Physics.OverlapSphere(new Vector3(4, 0, 0), 0.6f, ~0, QueryTriggerInteraction.Ignore));
        Assert.Single(Physics.OverlapSphere(new Vector3(4, 0, 0), 0.6f, ~0, QueryTriggerInteraction.Collide));

        // A ray from inside a collider doesn't hit it; a sphere sweep reports the overlap at distance 0.
        Assert.False(Physics.Raycast(Vector3.zero, Vector3.up, 10f, ~0, QueryTriggerInteraction.Ignore));
        var all = Physics.SphereCastAll(Vector3.zero, 0.1f, Vector3.up, 10f, ~0, QueryTriggerInteraction.Ignore);
        Assert.Single(all);
        Assert.Equal(0f, all[0].distance);
        Assert.Equal(3, Physics.RaycastAll(new Ray(new Vector3(-10, 0, 0), Vector3.right), 20f, Physics.AllLayers, QueryTriggerInteraction.Collide).Length);
        Assert.False(Physics.Linecast(new Vector3(0, 5, 0), new Vector3(0, 1.5f, 0), out h, ~0, QueryTriggerInteraction.Ignore));
        Assert.True(Physics.Linecast(new Vector3(0, 5, 0), new Vector3(0, 0.5f, 0), out h, ~0, QueryTriggerInteraction.Ignore));

        box.enabled = false;
        Assert.False(Physics.Raycast(new Vector3(0, 5, 0), Vector3.down, 10f, ~0, QueryTriggerInteraction.Ignore));
    }

    [Fact]
    public void BodyFallsOntoBoxStopsAndRaisesCollisionEnterOnce()
    {
        PlayerLoop.Reset();
        var floor = Make<BoxCollider>("floor", Vector3.zero); floor.size = new Vector3(10, 1, 10);
        var floorHits = floor.gameObject.AddComponent<Hits>();
        var zone = Make<SphereCollider>("zone", new Vector3(0, 2.2f, 0)); zone.isTrigger = true;
        var ball = Make<SphereCollider>("ball", new Vector3(0, 3, 0));
        var rb = ball.gameObject.AddComponent<Rigidbody>();
        var hits = ball.gameObject.AddComponent<Hits>();
        // A second body that ignores the floor falls through it.
        var ghost = Make<SphereCollider>("ghost", new Vector3(3, 3, 0));
        ghost.gameObject.AddComponent<Rigidbody>();
        Physics.IgnoreCollision(ghost, floor);

        PlayerLoop.Step(120);

        Assert.Equal(1f, rb.position.y, 1);
        Assert.True(rb.linearVelocity.magnitude < 0.3f, "still moving " + rb.linearVelocity);
        Assert.Equal(new[] { "tenter zone", "texit zone", "enter floor" }, hits.log.ToArray());
        Assert.Equal(new[] { "enter ball" }, floorHits.log.ToArray());
        Assert.True(hits.last.relativeVelocity.magnitude > 5f, "impact " + hits.last.relativeVelocity);
        Assert.Equal(0.5f, hits.last.contacts[0].point.y, 1);
        Assert.True(ghost.transform.position.y < -3f);

        rb.isKinematic = true;
        rb.AddForce(Vector3.up * 100f, ForceMode.VelocityChange);
        PlayerLoop.Step(10);
        Assert.Equal(1f, rb.position.y, 1);
    }

    [Fact]
    public void CharacterControllerSlidesAlongWallsAndReportsGround()
    {
        PlayerLoop.Reset();
        var floor = Make<BoxCollider>("floor", Vector3.zero); floor.size = new Vector3(20, 1, 20);
        var wall = Make<BoxCollider>("wall", new Vector3(3, 1, 0)); wall.size = new Vector3(1, 4, 20);
        var go = new GameObject("player");
        go.transform.position = new Vector3(0, 0.6f, 0);
        var cc = go.AddComponent<CharacterController>();
        cc.center = Vector3.up; cc.radius = 0.5f; cc.height = 2f;
        var hits = go.AddComponent<Hits>();

        Assert.Equal(CollisionFlags.Below, cc.Move(Vector3.down * 0.3f));
        Assert.True(cc.isGrounded);
        Assert.Equal(0.5f, go.transform.position.y, 3);

        // Pushing diagonally into the wall stops at it and slides along it.
        for (int i = 0; i < 40; i++) cc.Move(new Vector3(0.1f, -0.05f, 0.1f));
        Assert.Equal(2f, go.transform.position.x, 2);
        Assert.Equal(4f, go.transform.position.z, 2);
        Assert.Equal(CollisionFlags.Below | CollisionFlags.Sides, cc.collisionFlags);
        Assert.Contains("cc wall", hits.log);

        Assert.Equal(CollisionFlags.None, cc.Move(Vector3.up));
        Assert.False(cc.isGrounded);
    }

    [Fact]
    public void CameraProjectionRoundTripsAndMainFollowsTheTag()
    {
        PlayerLoop.Reset();
        var go = new GameObject("cam");
        go.transform.SetPositionAndRotation(new Vector3(1, 2, -10), Quaternion.Euler(10, 20, 0));
        var cam = go.AddComponent<Camera>();
        Assert.Null(Camera.main);
        go.tag = "MainCamera";
        Assert.Same(cam, Camera.main);

        var p = new Vector3(3, 1, 5);
        var sp = cam.WorldToScreenPoint(p);
        Assert.Equal((p - go.transform.position).magnitude, sp.z / Vector3.Dot((p - go.transform.position).normalized, go.transform.forward), 2);
        var ray = cam.ScreenPointToRay(sp);
        var along = Vector3.Dot(p - ray.origin, ray.direction);
        Assert.True((ray.GetPoint(along) - p).magnitude < 1e-3f);
        var centre = cam.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0));
        Assert.True((centre.direction - go.transform.forward).magnitude < 1e-4f);
        // A point on the right edge of the view at 60° vertical field of view.
        float half = Mathf.Tan(30f * Mathf.Deg2Rad) * cam.aspect;
        var edge = go.transform.position + go.transform.rotation * new Vector3(half, 0, 1);
        Assert.Equal(Screen.width, cam.WorldToScreenPoint(edge).x, 1);

        cam.enabled = false;
        Assert.Null(Camera.main);
    }
}
