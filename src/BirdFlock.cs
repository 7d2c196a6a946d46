/*
 * Builds count birds as children when the object starts, each a body with two wing pivots. Every
 * frame it moves them on a wavy loop around the object. Per-bird offsets spread the birds along
 * the loop and vary their timing.
 */
using UnityEngine;

// A small flock of birds circling this object: low-poly bodies with
// flapping wings.
public class BirdFlock : MonoBehaviour
{
    public int count = 6;
    public float radius = 30f;

    Transform[] birds;
    Transform[,] wings;
    float[] offset;

    void Start()
    {
        birds = new Transform[count];
        wings = new Transform[count, 2];
        offset = new float[count];
        Material mat = PotionWorld.I.Mat(new Color(0.25f, 0.22f, 0.3f));
        for (int i = 0; i < count; i++)
        {
            Transform b = new GameObject("Bird").transform;
            b.SetParent(transform, false);
            LowPoly.Part("Body", LowPoly.Gem, mat, b, Vector3.zero, new Vector3(0.25f, 0.2f, 0.6f));
            for (int s = 0; s < 2; s++)
            {
                Transform w = new GameObject("Wing").transform;
                w.SetParent(b, false);
                LowPoly.Part("W", LowPoly.Octa, mat, w, new Vector3(s == 0 ? -0.5f : 0.5f, 0f, 0f), new Vector3(1f, 0.04f, 0.35f));
                wings[i, s] = w;
            }
            birds[i] = b;
            // Offsets step by 0.9 radians plus a random 0 to 0.5, so birds neither bunch together
            // nor move in lockstep.
            offset[i] = i * 0.9f + Random.Range(0f, 0.5f);
        }
    }

    void Update()
    {
        float t = Time.time * 0.25f;
        for (int i = 0; i < birds.Length; i++)
        {
            float a = t + offset[i];
            float r = radius + Mathf.Sin(a * 1.7f + i) * 4f;
            Vector3 pos = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a * 2.3f + i) * 2f, Mathf.Sin(a) * r);
            // A point slightly further along the same circle at the current height gives the
            // heading, so each bird faces along its path.
            Vector3 ahead = new Vector3(Mathf.Cos(a + 0.05f) * r, pos.y, Mathf.Sin(a + 0.05f) * r);
            birds[i].localPosition = pos;
            birds[i].localRotation = Quaternion.LookRotation(ahead - pos) * Quaternion.Euler(0f, 0f, -18f);
            float flap = Time.time * 9f + i;
            // Wings flap only while this slow wave is above 0.3, swinging up to 35 degrees;
            // otherwise they hold at 8 degrees as a glide.
            float dip = Mathf.Sin(a * 3f + i) > 0.3f ? Mathf.Sin(flap) * 35f : 8f;
            wings[i, 0].localRotation = Quaternion.Euler(0f, 0f, -dip);
            wings[i, 1].localRotation = Quaternion.Euler(0f, 0f, dip);
        }
    }
}
