/*
 * Builds a 3D figure from an embedded binary model, loads a face texture from an embedded resource
 * and a voice clip from a WAV file on disk, and keeps it hidden until a caller shows it. After
 * construction the caller calls Place to position and reveal it, Pose each frame to animate its
 * parts from time and scare progress, Scare to play the voice and start the face overlay, which
 * DrawMask paints during GUI repaints, and Hide to stop it. The visible flag links Place and Hide,
 * and overlayAt links Scare, DrawMask and Hide. Dispose destroys the root object and every asset
 * created at runtime.
 */
namespace Shepot;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

sealed class Appearance : IDisposable
{
    private readonly GameObject root;
    private readonly Transform figure;
    private readonly AudioSource source;
    private readonly Dictionary<string, Transform> parts = new();
    /// <summary>
    /// Holds every material, mesh, texture and clip created here; these are not children of root,
    /// so destroying root alone would not release them, and Dispose destroys them one by one.
    /// </summary>
    private readonly List<UnityEngine.Object> owned = new();
    private readonly Vector3 jawRest;
    private readonly Texture2D portrait;
    private bool visible;
    /// <summary>
    /// Far enough in the past that DrawMask's age is at least 20 seconds, well past its 0.46-second
    /// window, so nothing is drawn until Scare sets it.
    /// </summary>
    private float overlayAt = -20f;

    internal Appearance(Transform parent, string directory)
    {
        root = new("Shepot | Шёпот");
        root.transform.SetParent(parent, false);
        // Stays inactive until the first Place call, so no part renders and no audio component
        // runs before then.
        root.SetActive(false);
        try
        {
            figure = new GameObject("Figure").transform;
            figure.SetParent(root.transform, false);
            using (var model = Asset("shape"))
                ReadParts(model);
            // The model must contain a part named jaw or this throws; the rest position lets Pose
            // lower the jaw relative to it.
            jawRest = parts["jaw"].localPosition;

            // A 2x2 placeholder that LoadImage resizes to the decoded image; its last argument
            // makes the texture non-readable from the CPU after upload.
            portrait = new(2, 2, TextureFormat.RGBA32, false);
            owned.Add(portrait);
            using (var image = Asset("face"))
            using (var copy = new MemoryStream())
            {
                // LoadImage takes a byte array, so the resource stream is first copied into
                // memory.
                image.CopyTo(copy);
                if (!ImageConversion.LoadImage(portrait, copy.ToArray(), true))
                    throw new InvalidDataException("Unreadable mask texture.");
            }

            var voice = new GameObject("Voice");
            voice.transform.SetParent(root.transform, false);
            voice.transform.localPosition = Vector3.up * 1.55f;
            source = voice.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 3D sound at head height: full volume within 2.2 units, fading logarithmically
            // out to 16, with Doppler off so a moving figure does not change pitch.
            source.spatialBlend = 1;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2.2f;
            source.maxDistance = 16f;
            source.dopplerLevel = 0;
            // The WAV is read from the given directory on disk, not from the embedded resources.
            using var file = File.OpenRead(Path.Combine(directory, "voice.wav"));
            var samples = ClipReader.Read(file, out int rate);
            var clip = AudioClip.Create("Shepot voice (RU)", samples.Length, 1, rate, false);
            owned.Add(clip);
            if (!clip.SetData(samples, 0))
                throw new InvalidDataException("Cannot populate voice clip.");
            source.clip = clip;
        }
        catch
        {
            // Releases the root and any assets created before the failure, then rethrows so the
            // caller still sees the error.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Embedded resources are looked up as the name prefixed with "Shepot."; a missing one throws
    /// instead of returning null.
    /// </summary>
    private static Stream Asset(string name) =>
        typeof(Appearance).Assembly.GetManifestResourceStream($"Shepot.{name}") ??
        throw new InvalidDataException($"Missing asset {name}");

    private static Vector3 Point(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>
    /// Reads "SHP1", a material count byte, and for each material three color bytes and a glow flag
    /// byte; then a part count byte, and for each part a length-prefixed ASCII name, a position of
    /// three floats, an int32 face count, and per face a material byte followed by three corner
    /// points.
    /// </summary>
    private void ReadParts(Stream stream)
    {
        // leaveOpen is true because the caller's using statement owns and disposes the stream.
        using var r = new BinaryReader(stream, Encoding.ASCII, true);
        if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "SHP1")
            throw new InvalidDataException("Invalid sculpt.");
        var materials = new Material[r.ReadByte()];
        // Chooses the URP Lit shader when a render pipeline asset is set, otherwise Standard,
        // falling back to Standard and then Sprites/Default if a lookup fails.
        var shader = GraphicsSettings.currentRenderPipeline
            ? Shader.Find("Universal Render Pipeline/Lit") : Shader.Find("Standard");
        shader ??= Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
        if (!shader)
            throw new InvalidOperationException("No compatible material shader.");
        for (int i = 0; i < materials.Length; i++)
        {
            var color = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
            bool glow = r.ReadByte() != 0;
            var material = new Material(shader);
            owned.Add(material);
            // Both color and both smoothness property names are set because which ones exist
            // depends on the shader chosen above.
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", .13f);
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", .13f);
            if (glow && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // Emission is 1.7 times the base color, so a red byte of 200 (0.78) glows at about
                // 1.33, above the usual 0 to 1 range.
                material.SetColor("_EmissionColor", (Color)color * 1.7f);
            }
            materials[i] = material;
        }
        int count = r.ReadByte();
        for (int p = 0; p < count; p++)
        {
            string name = Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
            var piece = new GameObject(name);
            piece.transform.SetParent(figure, false);
            piece.transform.localPosition = Point(r);
            // A repeated part name makes Add throw, which fails the whole construction.
            parts.Add(name, piece.transform);
            int faces = r.ReadInt32();
            // The cap bounds allocation: 16000 faces give 48000 vertices, which stays below the
            // 65535 limit of 16-bit mesh indices.
            if (faces is < 1 or > 16000)
                throw new InvalidDataException("Invalid mesh size.");
            var vertices = new Vector3[faces * 3];
            // Sorted by material index so submesh order matches the order materials are added to
            // used below.
            var groups = new SortedDictionary<int, List<int>>();
            for (int f = 0; f < faces; f++)
            {
                // A material byte at or beyond the material count makes the materials lookup below
                // throw.
                int material = r.ReadByte();
                if (!groups.TryGetValue(material, out var indexes))
                    groups.Add(material, indexes = new());
                for (int corner = 0; corner < 3; corner++)
                {
                    // Every face gets its own three vertices, with none shared, so
                    // RecalculateNormals produces flat faceted shading.
                    int vertex = f * 3 + corner;
                    vertices[vertex] = Point(r);
                    indexes.Add(vertex);
                }
            }
            var mesh = new Mesh { name = $"Shepot {name}", vertices = vertices, subMeshCount = groups.Count };
            owned.Add(mesh);
            var used = new List<Material>(groups.Count);
            int sub = 0;
            foreach (var group in groups)
            {
                mesh.SetTriangles(group.Value, sub++);
                used.Add(materials[group.Key]);
            }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Passing true discards the CPU copy after upload, so the mesh can no longer be read
            // or edited from script.
            mesh.UploadMeshData(true);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterials = used.ToArray();
        }
    }

    /// <summary>
    /// Teleports when the figure is first shown, when snap is set, or when the target is more than
    /// 4 units away (squared distance over 16); otherwise it eases toward the target at a
    /// frame-rate-independent rate.
    /// </summary>
    internal void Place(Vector3 at, float yaw, bool snap)
    {
        if (!visible || snap || (root.transform.position - at).sqrMagnitude > 16f)
            root.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
        else
        {
            // At 60 fps the step is 1 - e^(-14 × 0.0167), about 0.21 of the remaining distance
            // each frame.
            float amount = 1f - Mathf.Exp(-14f * Time.deltaTime);
            root.transform.position = Vector3.Lerp(root.transform.position, at, amount);
            root.transform.rotation = Quaternion.Slerp(root.transform.rotation, Quaternion.Euler(0, yaw, 0), amount);
        }
        if (!visible)
        {
            // Activation comes after positioning, so the first rendered frame already shows the
            // figure at its target.
            root.SetActive(true);
            visible = true;
        }
    }

    /// <summary>
    /// Idle sway from three sine waves always runs. rise eases from 0 to 1 over the first 0.15
    /// seconds of a scare, lowering the figure 0.14 and pushing it 0.12 forward, opening the jaw up
    /// to 40° and lifting the arms 54°. gone then sinks it 1.2 down and 0.52 back and shrinks it to
    /// 15% scale. For example, at sinceScare 0.075, rise is SmoothStep(0.5) = 0.5. The parts mask,
    /// jaw, armL and armR must exist.
    /// </summary>
    internal void Pose(float now, bool scaring, float sinceScare)
    {
        float breath = Mathf.Sin(now * 5.2f), gait = Mathf.Sin(now * 4.8f), look = Mathf.Sin(now * 1.7f);
        // Reveal slightly before the voice peak, then sink away before the run-managed hide.
        float rise = scaring ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sinceScare / .15f)) : 0;
        float gone = scaring ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.34f, Visit.ScareSeconds, sinceScare)) : 0;
        figure.localPosition = new Vector3(0, .027f * gait - .14f * rise - 1.2f * gone, .12f * rise - .52f * gone);
        figure.localScale = Vector3.one * (1 - .85f * gone);
        parts["mask"].localRotation = Quaternion.Euler(-11f * rise, 4f * look, -5f * rise);
        // The jaw flutters between 78% and 100% of its open angle at 19 radians per second.
        parts["jaw"].localRotation = Quaternion.Euler(40f * rise * (.89f + .11f * Mathf.Sin(19f * sinceScare)), 0, 0);
        parts["jaw"].localPosition = jawRest + .045f * rise * Vector3.down;
        parts["armL"].localRotation = Quaternion.Euler(10f * breath - 54f * rise, 0, -6f - 9f * rise);
        parts["armR"].localRotation = Quaternion.Euler(-10f * breath - 54f * rise, 0, 6f + 9f * rise);
    }

    /// <summary>
    /// The overlay clock uses unscaled time, so a changed time scale does not stretch or freeze the
    /// close-up.
    /// </summary>
    internal void Scare(float volume, bool showMask)
    {
        source.volume = Mathf.Clamp01(volume);
        source.Play();
        if (showMask)
            overlayAt = Time.unscaledTime;
    }

    /// <summary>
    /// Draws only on Repaint events. The image fades in over 0.055 s, holds, and fades out between
    /// 0.21 and 0.46 s, while its side grows from 57% to 85% of screen height over the first 1/9 s.
    /// At age 0.03 the alpha factor is about 0.55 and the side is about 0.65 of screen height.
    /// </summary>
    internal void DrawMask()
    {
        float age = Time.unscaledTime - overlayAt;
        if (age < 0 || age >= .46f || Event.current.type != EventType.Repaint)
            return;
        float fade = Mathf.Clamp01(age / .055f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.21f, .46f, age)));
        float side = Screen.height * Mathf.Lerp(.57f, .85f, Mathf.Min(1f, age * 9f));
        var oldColor = GUI.color;
        GUI.color = new Color(1, 1, 1, .95f * fade);
        GUI.DrawTexture(new Rect((Screen.width - side) * .5f, (Screen.height - side) * .5f, side, side),
            portrait, ScaleMode.ScaleToFit, true);
        // Restores the tint so other GUI drawing in the same pass is not faded.
        GUI.color = oldColor;
    }

    internal void Hide()
    {
        if (visible)
        {
            source.Stop();
            root.SetActive(false);
            visible = false;
        }
        // Reset even when already hidden, which cancels any overlay still showing.
        overlayAt = -20f;
    }

    public void Dispose()
    {
        // Uses Unity's object truth test, so it skips objects that are already destroyed.
        if (root)
            UnityEngine.Object.Destroy(root);
        foreach (var item in owned)
            if (item)
                UnityEngine.Object.Destroy(item);
        owned.Clear();
    }
}
