/*
 * Checks the wobbling title's letters. After Build there must be one pickable letter per visible
 * character, a poke must wobble only that letter and then return it exactly to rest, and repeated
 * pokes must stay within a bounded wobble. Each test starts from NewTitle, which resets the loop
 * and adds a WobbleTitle to a new object. The tests then drive Build, Poke and RandomLetter while
 * stepping frames.
 */
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("engine")]
public class WobbleTitleTests
{
    /// <summary>
    /// Build is left to each test, so the state before any letters exist can also be checked.
    /// </summary>
    static WobbleTitle NewTitle()
    {
        UnityEngine.PlayerLoop.Reset();
        return new GameObject("Title").AddComponent<WobbleTitle>();
    }

    [Fact]
    public void BuildMakesOneCollidableLetterPerCharacter()
    {
        var title = NewTitle();
        Assert.Null(title.RandomLetter());
        title.Build();
        UnityEngine.PlayerLoop.Step(1);
        // Spaces get no letter, so "AB C" would give three children named by their index into the
        // stripped text.
        int expected = WobbleTitle.Text.Replace(" ", "").Length;
        Assert.Equal(expected, title.transform.childCount);
        for (int i = 0; i < expected; i++)
        {
            var letter = title.transform.GetChild(i);
            Assert.Equal("Letter_" + WobbleTitle.Text.Replace(" ", "")[i], letter.name);
            // The letter's own box is the only collider, so a ray hit names the letter.
            Assert.Single(letter.GetComponentsInChildren<Collider>());
            Assert.NotNull(letter.GetComponent<BoxCollider>());
            Assert.NotEmpty(letter.GetComponentsInChildren<MeshFilter>());
        }
        var picked = title.RandomLetter();
        Assert.Same(title.transform, picked.parent);
        // A ray through a letter hits that letter, as Menu3D's mouse ray does.
        var first = title.transform.GetChild(0);
        // The ray starts 5 units in front of the letter and 0.5 up, and points along +z. Collide
        // keeps trigger colliders in the hits.
        var hits = Physics.RaycastAll(new Ray(first.position + new Vector3(0, 0.5f, -5), Vector3.forward), 10f, Physics.AllLayers, QueryTriggerInteraction.Collide);
        Assert.Contains(hits, h => h.collider.transform == first);
    }

    [Fact]
    public void PokedLetterWobblesAndSettlesBackToRest()
    {
        var title = NewTitle();
        title.Build();
        // Child 0 is read before the poke to show that the other letters do not move.
        var letter = title.transform.GetChild(3);
        Vector3 pos = letter.localPosition, scale = letter.localScale;
        Quaternion rot = letter.localRotation;
        var other = title.transform.GetChild(0).localRotation;
        title.Poke(letter);
        UnityEngine.PlayerLoop.Step(6);
        Assert.True(Quaternion.Angle(rot, letter.localRotation) > 2f);
        Assert.NotEqual(scale, letter.localScale);
        Assert.Equal(other, title.transform.GetChild(0).localRotation);
        // After 300 more frames, rotation, position and scale are compared with the values stored
        // before the poke.
        UnityEngine.PlayerLoop.Step(300);
        Assert.Equal(rot, letter.localRotation);
        Assert.Equal(pos, letter.localPosition);
        Assert.Equal(scale, letter.localScale);
    }

    [Fact]
    public void RepeatedPokesDoNotPumpTheWobble()
    {
        var title = NewTitle();
        title.Build();
        var letter = title.transform.GetChild(1);
        float peak = 0f;
        for (int i = 0; i < 120; i++)
        {
            title.Poke(letter);
            UnityEngine.PlayerLoop.Step(1);
            peak = Mathf.Max(peak, Quaternion.Angle(Quaternion.identity, letter.localRotation));
        }
        // The lower bound shows the pokes wobble the letter, and the upper bound shows that poking
        // every frame does not build the wobble up.
        Assert.InRange(peak, 2f, 40f);
    }
}
