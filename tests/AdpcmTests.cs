/*
 * Checks that frames passed through Adpcm.Encode and back through Adpcm.Decode keep their packet
 * size, stay close to the input, keep silence silent, stay within -1 to 1 when overdriven, and
 * fill with zeros past the samples a packet holds.
 */
using System;
using Xunit;

public class AdpcmTests
{
    static float[] Sine(int n, float amp, float hz)
    {
        var f = new float[n];
        // Samples are spaced for a 16000 Hz rate.
        for (int i = 0; i < n; i++) f[i] = amp * (float)Math.Sin(2 * Math.PI * hz * i / 16000.0);
        return f;
    }

    [Fact]
    public void SineFrameRoundTripsWithinSmallError()
    {
        var frame = Sine(640, 0.5f, 440f);
        byte[] packet = Adpcm.Encode(frame);
        // 640 samples packed two per byte give 320 bytes, plus 4 more.
        Assert.Equal(4 + 320, packet.Length);
        float[] back = Adpcm.Decode(packet, 640);
        Assert.Equal(640, back.Length);
        double err = 0;
        for (int i = 0; i < 640; i++) err += (back[i] - frame[i]) * (back[i] - frame[i]);
        Assert.True(Math.Sqrt(err / 640) < 0.02, "rms error " + Math.Sqrt(err / 640));
    }

    [Fact]
    public void SilenceStaysSilence()
    {
        Assert.All(Adpcm.Decode(Adpcm.Encode(new float[640]), 640), s => Assert.Equal(0f, s));
    }

    [Fact]
    public void LoudAndClippedInputStaysInRange()
    {
        // An amplitude of 1.5 drives the input past the -1 to 1 range.
        var frame = Sine(640, 1.5f, 3000f);
        Assert.All(Adpcm.Decode(Adpcm.Encode(frame), 640), s => Assert.InRange(s, -1f, 1f));
    }

    [Fact]
    public void ShortPacketDecodesToSilenceBeyondItsSamples()
    {
        byte[] packet = Adpcm.Encode(Sine(100, 0.5f, 440f));
        float[] back = Adpcm.Decode(packet, 640);
        Assert.Equal(640, back.Length);
        Assert.Contains(back, s => s != 0f);
        for (int i = 100; i < 640; i++) Assert.Equal(0f, back[i]);
        // A 2-byte packet, shorter than the 4 leading bytes, decodes to all zeros.
        Assert.Equal(new float[640], Adpcm.Decode(new byte[2], 640));
    }
}
