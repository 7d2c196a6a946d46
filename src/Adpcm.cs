using System;

/// <summary>
/// IMA ADPCM voice codec: 4 bits a sample. A packet is a 4-byte header (the starting predictor as
/// a little-endian int16, the starting step index, one reserved byte) followed by two samples a
/// byte, low nibble first. 640 samples make 4 + 320 bytes.
/// </summary>
public static class Adpcm
{
    static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
    static readonly int[] StepTable =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
        50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
        337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
        2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
        15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
    };

    public static byte[] Encode(float[] samples)
    {
        int n = samples.Length;
        var data = new byte[4 + (n + 1) / 2];
        int predictor = n > 0 ? ToPcm(samples[0]) : 0;
        // The first step index is the smallest whose step covers the first jump, so a loud frame
        // doesn't start by crawling up from the smallest step.
        int index = 0;
        if (n > 1) { int jump = Math.Abs(ToPcm(samples[1]) - predictor); while (index < 88 && StepTable[index] * 2 < jump) index++; }
        data[0] = (byte)(predictor & 0xFF); data[1] = (byte)((predictor >> 8) & 0xFF); data[2] = (byte)index; data[3] = 0;
        for (int i = 0; i < n; i++)
        {
            int step = StepTable[index];
            int diff = ToPcm(samples[i]) - predictor;
            int code = 0;
            if (diff < 0) { code = 8; diff = -diff; }
            if (diff >= step) { code |= 4; diff -= step; }
            if (diff >= step >> 1) { code |= 2; diff -= step >> 1; }
            if (diff >= step >> 2) code |= 1;
            // The encoder follows the decoder's own reconstruction, so errors never pile up.
            Step(code, ref predictor, ref index);
            data[4 + i / 2] |= (byte)((i & 1) == 0 ? code : code << 4);
        }
        return data;
    }

    public static float[] Decode(byte[] data, int sampleCount)
    {
        var samples = new float[sampleCount];
        if (data == null || data.Length < 4) return samples;
        int predictor = (short)(data[0] | (data[1] << 8));
        int index = Math.Clamp((int)data[2], 0, 88);
        // Samples beyond the packet's length stay silent.
        int n = Math.Min(sampleCount, (data.Length - 4) * 2);
        for (int i = 0; i < n; i++)
        {
            int b = data[4 + i / 2];
            Step((i & 1) == 0 ? b & 0xF : b >> 4, ref predictor, ref index);
            samples[i] = predictor / 32768f;
        }
        return samples;
    }

    static void Step(int code, ref int predictor, ref int index)
    {
        int step = StepTable[index];
        int delta = step >> 3;
        if ((code & 4) != 0) delta += step;
        if ((code & 2) != 0) delta += step >> 1;
        if ((code & 1) != 0) delta += step >> 2;
        predictor = Math.Clamp((code & 8) != 0 ? predictor - delta : predictor + delta, -32768, 32767);
        index = Math.Clamp(index + IndexTable[code], 0, 88);
    }

    static int ToPcm(float s) { return (int)Math.Round(Math.Clamp(s, -1f, 1f) * 32767f); }
}
