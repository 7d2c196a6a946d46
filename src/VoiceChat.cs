// In-match voice chat. Each wizard's microphone is captured on their OWN machine, ADPCM-compressed,
// sent to the server as an unreliable RPC, and relayed to the other wizards - so it works over whatever
// transport the match uses, with no third-party voice service involved.
// Voice travels on the match's own NetworkObject (PlayerNet).
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// The owner captures and sends. Every other copy of this object plays the owner's voice back from
/// its position.
/// </summary>
public class VoiceChat : NetworkBehaviour
{
    public enum Mode { OpenMic, PushToTalk, Off }
    public static Mode CurrentMode = Mode.OpenMic;
    public static bool MuteOthers;
    public const int SampleRate = 16000;
    const int FrameSamples = 640;                  // 40 ms
    public static float OpenMicThreshold = 0.012f;
    public static float MicLevel { get; private set; }
    public static bool Transmitting { get; private set; }
    public static string MicError { get; private set; }
    public int PacketsReceived { get; private set; }

    // a synthetic tone instead of the microphone, so the pipeline can be tested without anyone speaking
    public static bool TestTone;
    float tonePhase;

    AudioClip micClip;                             // the clip the microphone streams into
    int micPos;
    float holdOpenUntil;
    AudioSource source;
    CrazyWizard wizard;
    public static string MicName { get; private set; } = "";

    static VoiceChat()
    {
        // Any PlayerPrefs failure here leaves the defaults: open mic, others audible.
        try { CurrentMode = (Mode)PlayerPrefs.GetInt("voiceMode", 0); MuteOthers = PlayerPrefs.GetInt("voiceMute", 0) == 1; }
        catch { }
    }
    public static void SaveSettings()
    {
        try { PlayerPrefs.SetInt("voiceMode", (int)CurrentMode); PlayerPrefs.SetInt("voiceMute", MuteOthers ? 1 : 0); PlayerPrefs.Save(); }
        catch { }
    }

    public override void OnNetworkSpawn()
    {
        if (IsOwner) StartMic(); else StartPlayback();
    }

    public override void OnNetworkDespawn()
    {
        // Stops the device only on the owner, and only if this instance actually started it.
        if (IsOwner && micClip != null && !string.IsNullOrEmpty(MicName)) Microphone.End(MicName);
    }

    // ---------- owner: capture and send ----------
    void StartMic()
    {
        if (TestTone) { MicName = "test tone"; return; }
        if (Microphone.devices.Length == 0) { MicError = "No microphone found"; return; }
        MicName = Microphone.devices[0];
        // Looping one-second clip of 16000 samples. CaptureAndSend must read at least once a
        // second, or a full wrap goes unnoticed.
        micClip = Microphone.Start(MicName, true, 1, SampleRate);
        micPos = 0;
        if (micClip == null) MicError = "Could not open the microphone";
    }

    readonly List<float> pending = new List<float>(FrameSamples * 4);

    public bool Speaking => Time.time - LastHeard < 0.3f;
    public float LastHeard { get; private set; } = -99f;

    void Update()
    {
        if (!IsSpawned) return;
        if (source != null) source.volume = GameSettings.Voice;
        if (IsOwner) CaptureAndSend();
        else if (wizard == null) wizard = GetComponent<PlayerNet>()?.Wizard;
    }

    void CaptureAndSend()
    {
        Transmitting = false;

        if (TestTone)
        {
            // a 440 Hz tone in place of the microphone, so the pipeline can be verified without anyone speaking
            int n = Mathf.RoundToInt(Time.deltaTime * SampleRate);
            for (int i = 0; i < n; i++) { pending.Add(Mathf.Sin(tonePhase) * 0.3f); tonePhase += 2f * Mathf.PI * 440f / SampleRate; }
        }
        else
        {
            if (micClip == null) return;
            int pos = Microphone.GetPosition(MicName);
            if (pos < 0 || pos == micPos) return;
            // When the write head has wrapped, the read is split in two. For example, with 16000
            // samples, micPos 15800 and pos 200, 200 tail samples plus 200 head samples gives 400.
            float[] got = new float[(pos > micPos) ? pos - micPos : micClip.samples - micPos + pos];
            if (pos > micPos) micClip.GetData(got, micPos);
            else
            {
                var tail = new float[micClip.samples - micPos]; micClip.GetData(tail, micPos);
                var head = new float[pos]; if (pos > 0) micClip.GetData(head, 0);
                Array.Copy(tail, got, tail.Length); Array.Copy(head, 0, got, tail.Length, head.Length);
            }
            micPos = pos;
            pending.AddRange(got);
        }

        // Only whole 640-sample frames are sent. The remainder waits in pending for the next
        // Update.
        while (pending.Count >= FrameSamples)
        {
            float[] frame = pending.GetRange(0, FrameSamples).ToArray();
            pending.RemoveRange(0, FrameSamples);

            // level (for the mic meter and for open-mic gating)
            float sum = 0f;
            foreach (var f in frame) sum += f * f;
            float rms = Mathf.Sqrt(sum / FrameSamples);
            // Halfway smoothing keeps the meter from flickering. Gating uses the raw rms.
            MicLevel = Mathf.Lerp(MicLevel, rms, 0.5f);

            bool send;
            switch (CurrentMode)
            {
                case Mode.OpenMic:
                    if (rms > OpenMicThreshold || TestTone) holdOpenUntil = Time.time + 0.4f;   // stay open a beat after you stop
                    send = Time.time < holdOpenUntil;
                    break;
                case Mode.PushToTalk:
                    send = Input.GetKey(KeyCode.V) || Pad.Talk;
                    break;
                default: send = false; break;
            }
            // dead wizards can't be heard
            var me = GetComponent<Combatant>();
            if (me != null && me.Dead) send = false;

            if (send)
            {
                Transmitting = true;
                byte[] packet = Adpcm.Encode(frame);
                if (IsServer) RelayRpc(packet);          // a local host talks without a round trip to itself
                else VoiceRpc(packet);
            }
        }
        // Beyond 8 frames (320 ms) the whole backlog is discarded rather than sent late.
        if (pending.Count > FrameSamples * 8) pending.Clear();   // never let a backlog build into seconds of delay
    }

    // ---------- client -> server ----------
    [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
    void VoiceRpc(byte[] data)
    {
        // The server forwards the packet. SendTo.NotOwner keeps it from reaching the talker.
        RelayRpc(data);
    }

    // ---------- server -> everyone but the talker ----------
    readonly float[] ring = new float[SampleRate * 2];   // 2 seconds is plenty; old audio is dropped on overflow
    bool buffering = true;                               // pre-roll so a late packet doesn't glitch the stream
    int ringRead, ringWrite, ringCount;
    readonly object ringLock = new object();

    [Rpc(SendTo.NotOwner, Delivery = RpcDelivery.Unreliable)]
    void RelayRpc(byte[] data)
    {
        // Packets shorter than 4 bytes are dropped before decoding.
        if (data == null || data.Length < 4) return;
        PacketsReceived++;
        // The counter, LastHeard and TalkLevel update even when muted or without a source, so
        // speaking indicators keep working.
        LastHeard = Time.time;
        float[] frame = Adpcm.Decode(data, FrameSamples);
        float sum = 0f;
        foreach (var f in frame) sum += f * f;
        float rms = Mathf.Sqrt(sum / frame.Length);
        // Takes the max, so a quiet packet never lowers a level that is already higher.
        if (wizard != null) wizard.TalkLevel = Mathf.Max(wizard.TalkLevel, rms * 4f);

        if (MuteOthers || source == null) return;
        // OnAudioRead runs on the audio thread, so every ring access is locked.
        lock (ringLock)
        {
            foreach (var f in frame)
            {
                if (ringCount == ring.Length) { ringRead = (ringRead + 1) % ring.Length; ringCount--; }   // drop oldest on overflow
                ring[ringWrite] = f; ringWrite = (ringWrite + 1) % ring.Length; ringCount++;
            }
            // never let the delay run away if playback stalls
            if (ringCount > SampleRate / 2)
            {
                int drop = ringCount - SampleRate / 8;
                ringRead = (ringRead + drop) % ring.Length; ringCount -= drop;
            }
        }
    }

    // ---------- playback (runs on every machine, for every other wizard) ----------
    void StartPlayback()
    {
        var go = new GameObject("Voice"); go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, 1.3f, 0.2f);   // the mouth
        source = go.AddComponent<AudioSource>();
        // a streamed clip, filled from the ring buffer by OnAudioRead
        source.clip = AudioClip.Create("Voice_" + OwnerClientId, SampleRate, 1, SampleRate, true, OnAudioRead);
        source.loop = true;
        source.spatialBlend = 1f;           // fully 3D: you can tell which way a wizard is
        source.minDistance = 4f;
        source.maxDistance = 40f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.dopplerLevel = 0f;
        source.Play();
    }

    void OnAudioRead(float[] data)
    {
        lock (ringLock)
        {
            // Holds back until 3 frames (1920 samples, 120 ms) are queued.
            if (buffering && ringCount >= FrameSamples * 3) buffering = false;   // build a little cushion first
            for (int i = 0; i < data.Length; i++)
            {
                if (buffering || ringCount == 0) { data[i] = 0f; continue; }
                data[i] = ring[ringRead];
                ringRead = (ringRead + 1) % ring.Length;
                ringCount--;
            }
            // Once empty, it waits for a fresh 120 ms cushion before resuming.
            if (ringCount == 0) buffering = true;   // ran dry: re-prime rather than playing choppy fragments
        }
    }
}
