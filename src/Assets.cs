/*
 * Reads assets embedded in the assembly and turns them into Unity objects. Bytes fetches a
 * resource by name, and LoadMesh, LoadTexture, LoadPalette and LoadSound decode those bytes into
 * meshes, textures and mono clips. Meshes and clips are cached by name in static dictionaries.
 * Play and Loop wrap a clip in a fully positional AudioSource parented to a transform and routed
 * through Mixer, which finds the game's sound-effect group lazily. MakeMaterial copies a base
 * material and resets it so that only the given colour map shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace LimbusCompanyItems;

internal static class Assets
{
    /// <summary>
    /// Sample rate given to every clip LoadSound builds; at this rate a 48,000-byte .pcm asset
    /// (24,000 samples) plays for one second.
    /// </summary>
    private const int SoundRate = 24000;

    /// <summary>
    /// Both caches are keyed by the bare asset name. An entry whose Unity object has been destroyed
    /// tests false and is rebuilt on the next load.
    /// </summary>
    private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();

    internal static byte[] Bytes(string name)
    {
        // Resource names are the asset name prefixed with the assembly's namespace, so
        // Bytes("x.mesh") reads "LimbusCompanyItems.x.mesh".
        using (Stream s = typeof(Assets).Assembly.GetManifestResourceStream("LimbusCompanyItems." + name))
        {
            if (s == null) throw new FileNotFoundException("Embedded asset missing: " + name);
            byte[] b = new byte[s.Length];
            // Stream.Read may return fewer bytes than asked for, so reading repeats until the
            // buffer is full.
            for (int n = 0; n < b.Length;) n += s.Read(b, n, b.Length - n);
            return b;
        }
    }

    internal static Mesh LoadMesh(string name)
    {
        if (meshes.TryGetValue(name, out Mesh cached) && cached) return cached;

        // Layout of a .mesh asset: the vertex count and index count as 32-bit ints, then all
        // positions (12 bytes each), all normals (12), all UVs (8) and all indices (4). A mesh of
        // 24 vertices and 36 indices is 8 + 24*32 + 36*4 = 920 bytes.
        byte[] data = Bytes(name + ".mesh");
        // BitConverter reads in the machine's byte order, so the asset's numbers must be stored in
        // that order.
        int vertexCount = BitConverter.ToInt32(data, 0);
        int indexCount = BitConverter.ToInt32(data, 4);
        int offset = 8;

        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uv = new Vector2[vertexCount];
        int[] triangles = new int[indexCount];

        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = new Vector3(F(data, offset), F(data, offset + 4), F(data, offset + 8));
            offset += 12;
        }
        for (int i = 0; i < vertexCount; i++)
        {
            normals[i] = new Vector3(F(data, offset), F(data, offset + 4), F(data, offset + 8));
            offset += 12;
        }
        for (int i = 0; i < vertexCount; i++)
        {
            uv[i] = new Vector2(F(data, offset), F(data, offset + 4));
            offset += 8;
        }
        for (int i = 0; i < indexCount; i++)
        {
            triangles[i] = BitConverter.ToInt32(data, offset);
            offset += 4;
        }

        Mesh mesh = new Mesh { name = name };
        // Sixteen-bit indices can address at most 65,536 vertices, so bigger meshes switch to
        // 32-bit. This has to happen before triangles are assigned.
        if (vertexCount > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = triangles;
        // The bounds are recomputed from the positions; BuildAndRegister reads them to place the
        // model, the collider and the icon.
        mesh.RecalculateBounds();
        return meshes[name] = mesh;
    }

    private static float F(byte[] b, int o) => BitConverter.ToSingle(b, o);

    /// <summary>An embedded image, png first then jpg.</summary>
    internal static Texture2D LoadTexture(string name)
    {
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        // image. If neither a .png nor a .jpg is embedded, Bytes throws FileNotFoundException.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.ARGB32, mipChain: true) { name = name, wrapMode = TextureWrapMode.Repeat };
        texture.LoadImage(Has(name + ".png") ? Bytes(name + ".png") : Bytes(name + ".jpg"));
        return texture;
    }

    /// <summary>
    /// An image used as data rather than a picture: a palette, a lookup table. Never mipped or
    /// filtered.
    /// </summary>
    internal static Texture2D LoadPalette(string name)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.ARGB32, mipChain: false) { name = name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
        texture.LoadImage(Has(name + ".png") ? Bytes(name + ".png") : Bytes(name + ".jpg"));
        return texture;
    }

    /// <summary>A mono 16-bit PCM sound, decoded if need be and cached.</summary>
    internal static AudioClip LoadSound(string name)
    {
        if (sounds.TryGetValue(name, out AudioClip cached) && cached) return cached;

        float[] samples;
        // An .adpcm asset is chosen over a .pcm of the same name; with neither present, Bytes
        // throws.
        if (Has(name + ".adpcm"))
        {
            samples = Adpcm(Bytes(name + ".adpcm"));
        }
        else
        {
            byte[] raw = Bytes(name + ".pcm");
            samples = new float[raw.Length / 2];
            // Each 16-bit sample is scaled into the -1..1 range by dividing by 32768, so 16384
            // becomes 0.5 and -32768 becomes -1.
            for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(raw, i * 2) / 32768f;
        }
        // One channel and not streamed, so the clip holds the whole decoded buffer.
        AudioClip clip = AudioClip.Create(name, samples.Length, 1, SoundRate, false);
        clip.SetData(samples, 0);
        return sounds[name] = clip;
    }

    private static bool Has(string name) => typeof(Assets).Assembly.GetManifestResourceInfo("LimbusCompanyItems." + name) != null;

    private static readonly int[] AdpcmSteps = {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55,
        60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371,
        408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499,
        2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
        15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767
    };
    /// <summary>
    /// The change of step index for each code, using only its three magnitude bits: the four small
    /// codes fall back one step and the larger ones climb further.
    /// </summary>
    private static readonly int[] AdpcmIndex = { -1, -1, -1, -1, 2, 4, 6, 8 };

    /// <summary>
    /// DVI/IMA ADPCM, decoded: a sample count, then one nibble per sample, low nibble first.
    /// </summary>
    private static float[] Adpcm(byte[] b)
    {
        int count = BitConverter.ToInt32(b, 0);
        float[] samples = new float[count];
        // Decoding starts from silence at step index 0 and carries both values from one sample to
        // the next, so the samples must be decoded in order.
        int predictor = 0, index = 0;
        for (int i = 0; i < count; i++)
        {
            // Sample i sits in byte 4 + i/2. Even i takes the low nibble and odd i the high one,
            // so i = 3 reads bits 4-7 of byte 5.
            int code = (b[4 + (i >> 1)] >> ((i & 1) * 4)) & 0xF;
            int step = AdpcmSteps[index];
            // delta is step/8, plus step, step/2 and step/4 for bits 2, 1 and 0. From step 7 and
            // code 5, delta = 0 + 7 + 1 = 8, so the predictor goes from 0 to 8 and the index from
            // 0 to 4.
            int delta = step >> 3;
            if ((code & 4) != 0) delta += step;
            if ((code & 2) != 0) delta += step >> 1;
            if ((code & 1) != 0) delta += step >> 2;
            // Bit 3 is the sign, and the predictor is kept within the signed 16-bit range.
            predictor = Mathf.Clamp((code & 8) != 0 ? predictor - delta : predictor + delta, -32768, 32767);
            // The index stays within 0..88, one position for each entry of the step table.
            index = Mathf.Clamp(index + AdpcmIndex[code & 7], 0, 88);
            samples[i] = predictor / 32768f;
        }
        return samples;
    }

    private static AudioSource Source(string label, AudioClip clip, Transform parent, float volume, float maxDistance)
    {
        // Named after its label and clip so it can be told apart in the hierarchy; a missing clip
        // shows as "?".
        GameObject go = new GameObject("LimbusCompanyItems " + label + " " + (clip ? clip.name : "?"));
        // Parented without keeping its world position, so the source sits at the parent's origin
        // and moves with it.
        go.transform.SetParent(parent, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = volume;
        // Fully 3D: full volume out to 1.5 units, then falling linearly to silence at maxDistance,
        // with no pitch shift from motion.
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        // Mixer can still be null when the game's AudioManager is not ready; the source then plays
        // outside the game's mixer.
        source.outputAudioMixerGroup = Mixer;
        return source;
    }

    /// <summary>A one-shot sound, heard where <paramref name="follow"/> is, through the game's own SFX mixer.</summary>
    internal static void Play(AudioClip clip, Transform follow, float volume = 1f, float maxDistance = 15f)
    {
        if (!clip) return;
        AudioSource source = Source("Sound", clip, follow, volume, maxDistance);
        source.Play();
        // The object is removed 0.2 s after the clip would end. If follow is destroyed first, the
        // child source goes with it.
        UnityEngine.Object.Destroy(source.gameObject, clip.length + 0.2f);
    }

    /// <summary>A looping sound heard where <paramref name="follow"/> is, started part-way through so that neighbours do not beat.</summary>
    internal static AudioSource Loop(AudioClip clip, Transform follow, float volume = 1f, float maxDistance = 15f)
    {
        // The returned source belongs to the caller, who must stop or destroy it. With no clip, it
        // is created but never started.
        AudioSource source = Source("Loop", clip, follow, volume, maxDistance);
        source.loop = true;
        if (clip)
        {
            // A random start between 0 and the clip length keeps several loops of the same clip
            // out of step.
            source.time = UnityEngine.Random.Range(0f, clip.length);
            source.Play();
        }
        return source;
    }

    private static AudioMixerGroup mixer;

    /// <summary>The game's SFX group, so volume tracks the player's own sliders. Cached once found.</summary>
    internal static AudioMixerGroup Mixer
    {
        get
        {
            // The field stays null until AudioManager and its master group exist, and the lookup
            // is retried on each read until then.
            if (!mixer && AudioManager.instance && AudioManager.instance.SoundMasterGroup)
            {
                AudioMixerGroup[] matches = AudioManager.instance.SoundMasterGroup.audioMixer.FindMatchingGroups("Sound Effects");
                // Falls back to the master group when no group matches "Sound Effects".
                mixer = matches.Length > 0 ? matches[0] : AudioManager.instance.SoundMasterGroup;
            }
            return mixer;
        }
    }

    /// <summary>
    /// A material for a pickup, copied from <paramref name="baseMat"/> (or Standard if there is none).
    /// Only the colour map survives: the base's normal, metallic, emission and tiling are cleared.
    /// </summary>
    internal static Material MakeMaterial(Material baseMat, string name, Texture2D albedo, float smoothness = 0.15f)
    {
        // This is a copy, so the base material's own properties are left alone. Each property is
        // set only if the shader has it, which lets the same code serve the game's shader and
        // Standard.
        Material m = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        m.name = name;
        foreach (string prop in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
            if (m.HasProperty(prop)) m.SetTexture(prop, albedo);
        foreach (string prop in new[] { "_NormalTexture", "_BumpMap" })
            if (m.HasProperty(prop)) m.SetTexture(prop, null);
        // White, so that the base's colour does not tint the colour map.
        foreach (string prop in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
            if (m.HasProperty(prop)) m.SetColor(prop, Color.white);
        foreach (string prop in new[] { "_MetallicTexture", "_SmoothnessTexture", "_MetallicGlossMap", "_SpecGlossMap" })
            if (m.HasProperty(prop)) m.SetTexture(prop, null);
        // These Standard keywords are turned off along with their cleared maps, so the shader
        // variants that sample those maps are not used.
        m.DisableKeyword("_METALLICGLOSSMAP");
        m.DisableKeyword("_SPECGLOSSMAP");
        m.DisableKeyword("_NORMALMAP");
        if (m.HasProperty("_SmoothnessTextureChannel")) m.SetFloat("_SmoothnessTextureChannel", 0f);
        if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        foreach (string prop in new[] { "_Smoothness", "_Glossiness" })
            if (m.HasProperty(prop)) m.SetFloat(prop, smoothness);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        if (m.HasProperty("_EmissionTexture")) m.SetTexture("_EmissionTexture", null);
        // Tiling and offset are set as X/Y pairs whenever the X property exists.
        if (m.HasProperty("_TilingX"))
        {
            m.SetFloat("_TilingX", 1f);
            m.SetFloat("_TilingY", 1f);
        }
        if (m.HasProperty("_OffsetX"))
        {
            m.SetFloat("_OffsetX", 0f);
            m.SetFloat("_OffsetY", 0f);
        }
        return m;
    }
}
