/*
 * Adds a particle system at Start that sends small gem-shaped motes drifting in a box around the
 * object, tinted between color and a lighter version of it. color and rising are read only here,
 * so they must be set before Start runs. With rising, a slight negative gravity lifts the motes;
 * otherwise they sink slowly. Particles are simulated in world space, so moving the object leaves
 * motes already emitted behind.
 */
using UnityEngine;

/// <summary>
/// Little glowing motes drifting around a skin preview.
/// </summary>
public class SkinAura : MonoBehaviour
{
    public Color color = Color.white;
    public bool rising;

    void Start()
    {
        ParticleSystem ps = gameObject.AddComponent<ParticleSystem>();
        // Stopped and cleared so nothing emitted with default settings stays visible; Play at the
        // end restarts it with this setup.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.6f));
        main.gravityModifier = new ParticleSystem.MinMaxCurve(rising ? -0.08f : 0.03f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 60;
        var emission = ps.emission;
        // At 14 per second and up to 1.6 s of life, about 22 motes are alive at once, below the 60
        // cap.
        emission.rateOverTime = 14f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(0.9f, 1.6f, 0.9f);
        shape.position = new Vector3(0, 0.9f, 0);
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.3f;
        noise.frequency = 0.8f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        // Each mote fades in over the first 20% of its life, stays opaque to 70%, then fades out;
        // over a 1.6 s life the fade-in takes 0.32 s.
        g.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = g;

        ParticleSystemRenderer r = GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = PotionWorld.I.particleMaterial;
        r.renderMode = ParticleSystemRenderMode.Mesh;
        r.SetMeshes(new Mesh[] { LowPoly.Gem });
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
    }
}
