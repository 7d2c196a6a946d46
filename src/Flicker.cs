/*
 * Each frame, drives the Light's intensity with Perlin noise to about 0.75–1.25 × baseIntensity; a
 * random seed keeps lights from flickering in sync.
 */
using UnityEngine;

public class Flicker : MonoBehaviour
{
    public float baseIntensity = 2f;
    Light l;
    float seed;

    void Start()
    {
        l = GetComponent<Light>();
        seed = Random.Range(0f, 100f);
    }

    void Update()
    {
        if (l == null) return;
        float n = Mathf.PerlinNoise(Time.time * 7f, seed);
        l.intensity = baseIntensity * (0.75f + n * 0.5f);
    }
}
