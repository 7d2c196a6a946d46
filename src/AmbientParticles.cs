/*
 * Builds a looping particle system when the object starts, using the public settings, and emits
 * small gem meshes from a box centred on the object that is radius times two wide and 6 units
 * high.
 */
using UnityEngine;

// Always-playing ambient particles drifting in a box around this object.
public class AmbientParticles : MonoBehaviour
{
    public Color color = Color.white;
    public float radius = 20f;
    public float rate = 10f;
    public float gravity = -0.01f;
    public float size = 0.08f;
    public float life = 6f;

    void Start()
    {
        ParticleSystem ps = gameObject.AddComponent<ParticleSystem>();
        // Stopping and clearing the new system first means the settings below apply before any
        // particle is emitted; Play at the end starts it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        // Lifetime ranges from 60% to 100% of life, and size ranges from half of size to the full
        // value: a life of 6 gives 3.6 to 6 seconds.
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
        main.gravityModifier = gravity;
        // World space leaves already emitted particles in place when the object moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 600;
        // Prewarm makes the effect start as if it had already been running, instead of starting
        // empty.
        main.prewarm = true;
        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = rate;
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(radius * 2f, 6f, radius * 2f);
        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.4f;
        noise.frequency = 0.3f;
        ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
        fade.enabled = true;
        Gradient g = new Gradient();
        // Alpha rises from 0 to 1 over the first 20% of each particle's life and falls back to 0
        // over the last 20%, so particles fade in and out instead of popping.
        g.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) }
        );
        fade.color = g;
        ParticleSystemRenderer pr = GetComponent<ParticleSystemRenderer>();
        pr.sharedMaterial = PotionWorld.I.particleMaterial;
        pr.renderMode = ParticleSystemRenderMode.Mesh;
        pr.SetMeshes(new Mesh[] { LowPoly.Gem });
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
    }
}
