/*
 * Checks that the plugin loads its figure and voice, and that each broken or missing asset makes
 * loading throw, leaves no Unity objects behind and leaves the plugin disabled. Host gives every
 * game its own temporary settings folder. The fault test patches the embedded model inside a copy
 * of the plugin assembly, then loads that copy in a separate context.
 */
using BepInEx;
using Shepot.Example;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Shepot.Tests;

// Starts the example's host with a settings file of its own.
static class Host
{
    /// <summary>
    /// Paths.ConfigPath is static, so each start points it at a fresh folder; games started at the
    /// same time would share the newest folder, and the assembly-wide attribute in RuleTests.cs
    /// keeps tests serial.
    /// </summary>
    public static Game Start(int players, bool online, string settings = "")
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("shepot").FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "shepot.repo.whisper.cfg"), settings);
        return new Game(players, online);
    }
}

public class LoadTests
{
    [Fact]
    public void The_plugin_loads_its_figure_and_voice()
    {
        using var game = Host.Start(1, false);
        var client = game.Clients[0];
        Assert.True(client.Plugin.enabled);
        Assert.False(client.Root!.gameObject.activeSelf);
        var figure = client.Root.Find("Figure")!;
        Assert.All(new[] { "mask", "jaw", "armL", "armR" }, part => Assert.NotNull(figure.Find(part)));
        using var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "voice.wav"));
        // The clip must hold exactly the samples that ClipReader decodes from the same file, at
        // the same rate.
        var expected = ClipReader.Read(file, out int rate);
        var clip = client.Voice!.clip!;
        var samples = new float[clip.samples];
        Assert.True(clip.GetData(samples, 0));
        Assert.Equal(rate, clip.frequency);
        Assert.Equal(expected, samples);
    }

    /// <summary>
    /// Overwrites the first match in place, so the two strings must have equal length to keep later
    /// offsets valid; with no match, the index is -1 and the copy throws.
    /// </summary>
    private static void Replace(byte[] model, string from, string to)
    {
        var at = model.AsSpan().IndexOf(Encoding.ASCII.GetBytes(from));
        Encoding.ASCII.GetBytes(to).CopyTo(model, at);
    }

    // A copy of Shepot.dll whose embedded model has the fault, loaded beside the tests' own.
    [Theory]
    [InlineData("magic", typeof(InvalidDataException))]
    [InlineData("no faces", typeof(InvalidDataException))]
    [InlineData("too many faces", typeof(InvalidDataException))]
    [InlineData("repeated part", typeof(ArgumentException))]
    [InlineData("no jaw", typeof(KeyNotFoundException))]
    [InlineData("no voice", typeof(FileNotFoundException))]
    public void A_bad_or_missing_asset_throws_leaves_nothing_and_disables_the_plugin(string fault, Type error)
    {
        var dll = File.ReadAllBytes(typeof(Plugin).Assembly.Location);
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("Shepot.shape")!;
        var model = new byte[stream.Length];
        stream.ReadExactly(model);
        // The resource bytes appear verbatim in the assembly file, so writing the patched model
        // back at this offset leaves the file's length unchanged.
        int at = dll.AsSpan().IndexOf(model);
        // The first part's face count follows the materials, its name and its position.
        int faces = 5 + 4 * model[4] + 1;
        // For example, if model[4] is 2, the name-length byte is read at 5 + 8 + 1 = 14; if that
        // byte holds 4, the count starts at 14 + 1 + 4 + 12 = 31.
        faces += 1 + model[faces] + 12;
        switch (fault)
        {
            case "magic": model[3] = (byte)'2'; break;
            case "no faces": BitConverter.GetBytes(0).CopyTo(model, faces); break;
            case "too many faces": BitConverter.GetBytes(16001).CopyTo(model, faces); break;
            // Names carry a one-byte length prefix, so each replacement keeps the model's layout
            // intact.
            case "repeated part": Replace(model, "\u0004armR", "\u0004armL"); break;
            case "no jaw": Replace(model, "\u0003jaw", "\u0003jow"); break;
        }
        model.CopyTo(dll, at);
        var folder = Directory.CreateTempSubdirectory("shepot").FullName;
        File.WriteAllBytes(Path.Combine(folder, "Shepot.dll"), dll);
        if (fault != "no voice")
            File.Copy(Path.Combine(AppContext.BaseDirectory, "voice.wav"), Path.Combine(folder, "voice.wav"));
        // A collectible context lets the patched copy load beside the tests' own Shepot.dll with
        // distinct types.
        var copy = new AssemblyLoadContext(fault, true).LoadFromAssemblyPath(Path.Combine(folder, "Shepot.dll"));

        var parent = new GameObject("Parent");
        // The set of all Unity objects, Parent included, must be identical before and after the
        // failed construction, so a partial load has to destroy whatever it made.
        var before = Resources.FindObjectsOfTypeAll<Object>().ToHashSet();
        // Reflection wraps the constructor's exception, which is why the inner exception is the
        // one checked.
        var thrown = Assert.Throws<TargetInvocationException>(() => Activator.CreateInstance(copy.GetType("Shepot.Appearance")!,
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { parent.transform, folder }, null));
        Assert.IsType(error, thrown.InnerException);
        Assert.Equal(before, Resources.FindObjectsOfTypeAll<Object>().ToHashSet());

        // Attaching the copy's Plugin must leave it disabled once its own load fails.
        var plugin = (MonoBehaviour)parent.AddComponent(copy.GetType("Shepot.Plugin")!);
        Assert.False(plugin.enabled);
        Object.Destroy(parent);
    }
}
