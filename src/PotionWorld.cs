using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PotionWorld : MonoBehaviour
{
    /// <summary>
    /// Returns the cached instance, else searches the scene, else creates a bare object; a created
    /// one has no serialized materials, so Mat, Glass and ParticleMat fall back to Shader.Find or a
    /// tinted material.
    /// </summary>
    public static PotionWorld I { get { if (instance == null) instance = FindFirstObjectByType<PotionWorld>(); if (instance == null) instance = new GameObject("PotionWorld").AddComponent<PotionWorld>(); return instance; } }
    static PotionWorld instance;
    public Material litMaterial, glassMaterial, particleMaterial;
    public Transform[] spawnPoints;
    /// <summary>
    /// Material cache keyed by RGBA hex plus glow, plus the fixed keys "glass" and "particles";
    /// nothing in this class removes entries.
    /// </summary>
    readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

    void Awake() { instance = this; }

    void Start() { FontKit.ApplyAll(); }

    /// <summary>
    /// Key example: opaque red with glow 1.1 gives "FF0000FF_1.10", so glows that round to the same
    /// two decimals share one material.
    /// </summary>
    public Material Mat(Color c, float glow = 0)
    {
        string key = ColorUtility.ToHtmlStringRGBA(c) + "_" + glow.ToString("0.00");
        if (mats.TryGetValue(key, out var m)) return m;
        // The assigned lit material is copied so per-colour changes never alter the shared asset.
        m = litMaterial != null ? new Material(litMaterial) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
        m.SetColor("_BaseColor", c); m.SetFloat("_Smoothness", 0.15f);
        // Only a positive glow turns on emission; the emission colour is c scaled by glow, so glow
        // 1.6 makes it 1.6 times the base colour.
        if (glow > 0) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; }
        mats[key] = m;
        return m;
    }
    /// <summary>
    /// An assigned glassMaterial is cached and returned as is, not copied; otherwise a pale
    /// translucent tint with alpha 0.35 is built through Mat.
    /// </summary>
    public Material Glass()
    {
        if (mats.TryGetValue("glass", out var m)) return m;
        m = glassMaterial != null ? glassMaterial : Mat(new Color(0.85f, 0.95f, 1f, 0.35f));
        mats["glass"] = m;
        return m;
    }

    // ------------- bottles / ingredients -------------
    public GameObject MakeBottle(PotionType type, Transform parent)
    {
        var info = PotionLibrary.Get(type);
        // Unknown potion types get a gray liquid instead of failing.
        Color c = info != null ? info.color : Color.gray;
        var go = new GameObject("Bottle_" + type);
        go.transform.SetParent(parent, false);
        // Liquid and glass share the bottle origin at unit scale; only the cork is raised, 0.86
        // units up.
        LowPoly.Part("Liquid", LowPoly.BottleLiquid, Mat(c, 1.1f), go.transform, Vector3.zero, Vector3.one);
        LowPoly.Part("Glass", LowPoly.BottleGlass, Glass(), go.transform, Vector3.zero, Vector3.one);
        LowPoly.Part("Cork", LowPoly.Cork, Mat(new Color(0.55f, 0.38f, 0.22f)), go.transform, new Vector3(0, 0.86f, 0), Vector3.one);
        // Strips every collider among the parts so the bottle is purely visual.
        foreach (var col in go.GetComponentsInChildren<Collider>()) Destroy(col);
        return go;
    }

    public GameObject MakeIngredient(Ingredient ing, Transform parent)
    {
        // Unlike MakeBottle there is no fallback colour here; the ingredient must be present in
        // PotionLibrary.Ingredients.
        var c = PotionLibrary.Ingredients[ing].color;
        var go = new GameObject("Ingredient_" + ing);
        go.transform.SetParent(parent, false);
        var t = go.transform;
        // Each case places two or three parts with hand-tuned offsets, scales and rotations; any
        // ingredient not listed gets the crystal cluster in default.
        switch (ing)
        {
            case Ingredient.EmberRoot:
                LowPoly.Part("Root", LowPoly.Cone7, Mat(c, 1.6f), t, Vector3.zero, new Vector3(0.14f, 0.5f, 0.14f), Quaternion.Euler(180, 0, 0));
                LowPoly.Part("Root2", LowPoly.Cone7, Mat(c, 1.6f), t, new Vector3(0.08f, -0.05f, 0), new Vector3(0.08f, 0.3f, 0.08f), Quaternion.Euler(150, 0, 20));
                LowPoly.Part("Leaf", LowPoly.Octa, Mat(new Color(0.3f, 0.6f, 0.2f)), t, new Vector3(0, 0.06f, 0), new Vector3(0.25f, 0.06f, 0.1f));
                break;
            case Ingredient.MoonDew:
                LowPoly.Part("Drop", LowPoly.Gem, Mat(c, 1.4f), t, Vector3.zero, new Vector3(0.28f, 0.32f, 0.28f));
                LowPoly.Part("Tip", LowPoly.Cone7, Mat(c, 1.4f), t, new Vector3(0, 0.1f, 0), new Vector3(0.1f, 0.2f, 0.1f));
                break;
            case Ingredient.GlowShroom:
                LowPoly.Part("Stem", LowPoly.Cyl8, Mat(new Color(0.95f, 0.92f, 0.8f)), t, new Vector3(0, -0.2f, 0), new Vector3(0.06f, 0.25f, 0.06f));
                LowPoly.Part("Cap", LowPoly.Cone7, Mat(c, 1.6f), t, new Vector3(0, 0.03f, 0), new Vector3(0.24f, 0.16f, 0.24f));
                break;
            case Ingredient.WindFeather:
                LowPoly.Part("Vane", LowPoly.Octa, Mat(c, 1.2f), t, Vector3.zero, new Vector3(0.14f, 0.55f, 0.03f), Quaternion.Euler(0, 0, 20));
                LowPoly.Part("Shaft", LowPoly.Cyl8, Mat(new Color(0.7f, 0.6f, 0.5f)), t, new Vector3(0.05f, -0.28f, 0), new Vector3(0.012f, 0.18f, 0.012f), Quaternion.Euler(0, 0, 20));
                break;
            case Ingredient.FrostLeaf:
                LowPoly.Part("Leaf", LowPoly.Octa, Mat(c, 1.2f), t, Vector3.zero, new Vector3(0.3f, 0.04f, 0.45f), Quaternion.Euler(25, 30, 0));
                LowPoly.Part("Leaf2", LowPoly.Octa, Mat(c, 1.2f), t, new Vector3(0.05f, 0.04f, 0), new Vector3(0.2f, 0.04f, 0.3f), Quaternion.Euler(-20, 100, 0));
                break;
            case Ingredient.StarDust:
                LowPoly.Part("Star", LowPoly.Octa, Mat(c, 3f), t, Vector3.zero, new Vector3(0.3f, 0.3f, 0.08f));
                // A copy of the first star turned 45 degrees gives an eight-pointed shape.
                LowPoly.Part("Star2", LowPoly.Octa, Mat(c, 3f), t, Vector3.zero, new Vector3(0.3f, 0.3f, 0.08f), Quaternion.Euler(0, 0, 45));
                LowPoly.Part("Spark", LowPoly.Gem, Mat(Color.white, 3f), t, new Vector3(0.15f, 0.15f, 0), Vector3.one * 0.06f);
                break;
            case Ingredient.TrollToenail:
                LowPoly.Part("Nail", LowPoly.Gem, Mat(c), t, Vector3.zero, new Vector3(0.32f, 0.1f, 0.24f), Quaternion.Euler(10, 20, 0));
                LowPoly.Part("Dirt", LowPoly.Gem, Mat(new Color(0.35f, 0.25f, 0.15f)), t, new Vector3(0.1f, -0.02f, 0), new Vector3(0.1f, 0.06f, 0.08f));
                break;
            case Ingredient.BubbleFruit:
                LowPoly.Part("Fruit", LowPoly.Gem, Mat(c, 1.6f), t, Vector3.zero, Vector3.one * 0.3f);
                LowPoly.Part("Bubble", LowPoly.Gem, Glass(), t, new Vector3(0.12f, 0.12f, 0), Vector3.one * 0.14f);
                LowPoly.Part("Stem", LowPoly.Cyl8, Mat(new Color(0.3f, 0.55f, 0.2f)), t, new Vector3(0, 0.13f, 0), new Vector3(0.02f, 0.1f, 0.02f));
                break;
            case Ingredient.VoidPearl:
                LowPoly.Part("Pearl", LowPoly.Gem, Mat(c, 2.2f), t, Vector3.zero, Vector3.one * 0.26f);
                LowPoly.Part("Shell", LowPoly.Cone7, Mat(new Color(0.3f, 0.3f, 0.4f)), t, new Vector3(0, -0.13f, 0), new Vector3(0.24f, 0.06f, 0.24f));
                break;
            default:
                LowPoly.Part("Crystal", LowPoly.Octa, Mat(c, 1.6f), t, Vector3.zero, new Vector3(0.18f, 0.5f, 0.18f));
                LowPoly.Part("Crystal2", LowPoly.Octa, Mat(c, 1.6f), t, new Vector3(0.1f, -0.08f, 0.04f), new Vector3(0.1f, 0.3f, 0.1f), Quaternion.Euler(0, 0, -30));
                LowPoly.Part("Crystal3", LowPoly.Octa, Mat(c, 1.6f), t, new Vector3(-0.09f, -0.1f, -0.03f), new Vector3(0.09f, 0.26f, 0.09f), Quaternion.Euler(0, 0, 28));
                break;
        }
        return go;
    }

    // ------------- particles -------------
    public void Burst(Vector3 pos, Color color, int count, float speed, float size, float life, float gravity = 1f, bool sphere = true)
    {
        var go = new GameObject("FX"); go.transform.position = pos;
        var ps = go.AddComponent<ParticleSystem>();
        // AddComponent leaves the system playing, and duration can only be set while it is
        // stopped, so it is stopped and cleared first.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.duration = 0.2f; main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.4f));
        main.gravityModifier = gravity;
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.stopAction = ParticleSystemStopAction.Destroy;
        // With no continuous rate, the single burst at time zero is the only emission; count is
        // cast to short, so it has to stay within 32767.
        var em = ps.emission; em.rateOverTime = 0;
        em.SetBursts(new[] { new ParticleSystem.Burst(0, (short)count) });
        var sh = ps.shape; sh.shapeType = sphere ? ParticleSystemShapeType.Sphere : ParticleSystemShapeType.Hemisphere; sh.radius = 0.2f;
        var sz = ps.sizeOverLifetime; sz.enabled = true;
        // Each particle shrinks linearly from full size to zero over its life.
        sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, 0));
        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.sharedMaterial = ParticleMat();
        // Particles draw as instances of the Gem mesh rather than billboards.
        pr.renderMode = ParticleSystemRenderMode.Mesh;
        pr.mesh = LowPoly.Gem;
        pr.SetMeshes(new[] { LowPoly.Gem });
        ps.Play();
    }

    /// <summary>
    /// Looping, parented emitter with no stopAction, so it keeps running until the caller stops or
    /// destroys the returned system.
    /// </summary>
    public ParticleSystem Emitter(Transform parent, Vector3 localPos, Color color, float rate, float speed, float size, float life, float gravity, float radius)
    {
        var go = new GameObject("Emitter"); go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        // Turns the emitter's local Z axis to point along the parent's up axis.
        go.transform.localRotation = Quaternion.Euler(-90, 0, 0);
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
        main.startColor = color;
        main.gravityModifier = gravity;
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission; em.rateOverTime = rate;
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = radius;
        var sz = ps.sizeOverLifetime; sz.enabled = true;
        sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1, 1, 0));
        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.sharedMaterial = ParticleMat();
        pr.renderMode = ParticleSystemRenderMode.Mesh;
        pr.mesh = LowPoly.Gem;
        pr.SetMeshes(new[] { LowPoly.Gem });
        ps.Play();
        return ps;
    }

    /// <summary>
    /// One particle material is shared by every burst, emitter and smoke cloud.
    /// </summary>
    Material ParticleMat()
    {
        if (mats.TryGetValue("particles", out var m)) return m;
        m = particleMaterial != null ? particleMaterial : new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
        mats["particles"] = m;
        return m;
    }

    // ------------- splash FX -------------
    public void SplashFX(Vector3 pos, PotionType type)
    {
        var info = PotionLibrary.Get(type);
        // Unknown types splash in white; the droplet burst uses a hemisphere, the sparkles and
        // glow puff full spheres, and the puff's negative gravity lets it drift upward.
        Color c = info != null ? info.color : Color.white;
        // main burst of droplets
        Burst(pos, c, 60, 7f, 0.22f, 0.9f, 1.2f, false);
        // bright sparkles
        Burst(pos, new Color(0.85f, 0.95f, 1f), 18, 5f, 0.12f, 0.5f, 2.0f, true);
        // glow puff
        Burst(pos + Vector3.up * 0.3f, Color.Lerp(c, Color.white, 0.5f), 30, 2f, 0.4f, 1.4f, -0.15f, true);
        StartCoroutine(Flash(pos, c, 6f, 7f));
        SoundFX.Play(SoundFX.Shatter, pos, 0.55f);
        SoundFX.Play(SoundFX.Splash, pos, 0.7f);
        // Gust and Vortex shake harder, 0.45 against 0.25 for the rest.
        ScreenFX.ShakeAt(pos, type == PotionType.Gust || type == PotionType.Vortex ? 0.45f : 0.25f, 10f);
        if (type == PotionType.Lightning) StartCoroutine(Bolt(pos));
        if (type == PotionType.Smoke) SmokeCloud(pos);
        if (type == PotionType.Vortex) StartCoroutine(Swirl(pos, c));
        if (type == PotionType.Teleport) Burst(pos, new Color(0.4f, 0.95f, 0.85f), 60, 10f, 0.12f, 0.6f, 0f, true);
        if (type == PotionType.Confusion) Burst(pos + Vector3.up * 1f, new Color(1f, 0.85f, 0.3f), 25, 2f, 0.18f, 1.2f, -0.2f, true);
    }

    /// <summary>
    /// Draws a jagged bolt of nine cube segments from a random point 28 units above the ground down
    /// to it, then flickers it before removal.
    /// </summary>
    IEnumerator Bolt(Vector3 ground)
    {
        SoundFX.Play(SoundFX.Thunder, ground, 1f);
        ScreenFX.ShakeAt(ground, 0.8f, 25f);
        var root = new GameObject("Lightning").transform;
        var mat = Mat(new Color(0.75f, 0.85f, 1f), 4f);
        Vector3 p = ground + new Vector3(Random.Range(-2f, 2f), 28, Random.Range(-2f, 2f));
        int segs = 9;
        for (int i = 0; i < segs; i++)
        {
            float t = (i + 1f) / segs;
            // Moves a 1/(segments left) share of the remaining distance, so steps are even: 1/9 on
            // the first, 1 on the last, which lands exactly on the ground.
            Vector3 next = Vector3.Lerp(p, ground, 1f / (segs - i));
            // Sideways jitter shrinks as t rises and is skipped on the last segment, so the bolt
            // converges on the strike point.
            if (i < segs - 1) next += new Vector3(Random.Range(-1.2f, 1.2f), 0, Random.Range(-1.2f, 1.2f)) * (1 - t);
            Vector3 mid = (p + next) / 2;
            // A cube centred between the two points, stretched along Z to their distance and
            // turned to face the next point, forms each segment.
            LowPoly.Part("Seg", LowPoly.Cube, mat, root, mid, new Vector3(0.18f, 0.18f, Vector3.Distance(p, next)), Quaternion.LookRotation(next - p));
            p = next;
        }
        Burst(ground, new Color(0.7f, 0.8f, 1f), 50, 9f, 0.15f, 0.5f, 0.5f, true);
        StartCoroutine(Flash(ground + Vector3.up * 3f, new Color(0.7f, 0.8f, 1f), 14f, 25f));
        // Visible 0.08 s, hidden 0.06 s, visible 0.12 s, then destroyed; the Flash light fades on
        // its own coroutine.
        yield return new WaitForSeconds(0.08f);
        root.gameObject.SetActive(false);
        yield return new WaitForSeconds(0.06f);
        root.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.12f);
        Destroy(root.gameObject);
    }

    /// <summary>
    /// Twenty-four shards orbit the impact while the radius shrinks from 8 to 0.3 over 1.2 seconds,
    /// then a burst replaces them.
    /// </summary>
    IEnumerator Swirl(Vector3 pos, Color c)
    {
        var root = new GameObject("Vortex").transform; root.position = pos;
        var parts = new List<Transform>();
        for (int i = 0; i < 24; i++) parts.Add(LowPoly.Part("Shard", LowPoly.Gem, Mat(c, 2f), root, Vector3.zero, Vector3.one * 0.25f).transform);
        for (float t = 0; t < 1.2f; t += Time.deltaTime)
        {
            float r = Mathf.Lerp(8f, 0.3f, t / 1.2f);
            for (int i = 0; i < parts.Count; i++)
            {
                float a = i * Mathf.PI * 2f / parts.Count + t * 9f;
                // Angle advances 9 radians per second from evenly spaced starts; i % 3 stacks
                // shards in three tiers 0.6 apart, all rising one unit per second. Example: shard
                // 0 at t = 0 sits at (8, 0.5, 0).
                parts[i].localPosition = new Vector3(Mathf.Cos(a) * r, 0.5f + (i % 3) * 0.6f + t * 1f, Mathf.Sin(a) * r);
            }
            yield return null;
        }
        Burst(pos + Vector3.up, c, 40, 6f, 0.15f, 0.6f, 0f, true);
        Destroy(root.gameObject);
    }

    /// <summary>
    /// Emits 60 particles at once, then 45 per second for 6 seconds with at most 400 alive; the
    /// slight negative gravity lifts the cloud, and it destroys itself after the last particle
    /// dies.
    /// </summary>
    public void SmokeCloud(Vector3 pos)
    {
        var go = new GameObject("Smoke"); go.transform.position = pos + Vector3.up * 0.5f;
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.duration = 6f; main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 3.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.45f, 0.5f), new Color(0.65f, 0.63f, 0.7f));
        main.gravityModifier = -0.02f;
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.stopAction = ParticleSystemStopAction.Destroy;
        main.maxParticles = 400;
        var em = ps.emission; em.rateOverTime = 45f;
        em.SetBursts(new[] { new ParticleSystem.Burst(0, (short)60) });
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 2.2f;
        var sz = ps.sizeOverLifetime; sz.enabled = true;
        // Puffs grow from 0.6 to full size in the first 30% of their life, then shrink to nothing.
        sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1, 0f)));
        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.sharedMaterial = ParticleMat();
        pr.renderMode = ParticleSystemRenderMode.Mesh;
        pr.SetMeshes(new[] { LowPoly.Gem });
        ps.Play();
    }

    /// <summary>
    /// Point light raised 0.5 above pos whose intensity falls linearly from strength to zero over
    /// 0.4 seconds before the light is destroyed; Bolt passes a point already 3 units up, so its
    /// flash sits 3.5 above the ground.
    /// </summary>
    IEnumerator Flash(Vector3 pos, Color c, float strength, float range)
    {
        var go = new GameObject("SplashLight"); go.transform.position = pos + Vector3.up * 0.5f;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c; l.range = range;
        for (float t = 0; t < 0.4f; t += Time.deltaTime)
        {
            l.intensity = Mathf.Lerp(strength, 0f, t / 0.4f);
            yield return null;
        }
        Destroy(go);
    }
}
