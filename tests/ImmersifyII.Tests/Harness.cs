// Test helper: a fresh load of the script on an empty stand-in world, with the settings a test gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Math;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Harness : IDisposable
{
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string IniPath = Path.Combine(Dir, "ImmersifyII.ini");
    private static readonly string ShippedIni = File.ReadAllText(IniPath);
    private static readonly Assembly ScriptAssembly = typeof(ImmersifyII).Assembly;
    private readonly List<string> _files = new List<string>();

    /// <summary>Settings as "Section.KEY=value"; every other key is left out and takes its default.</summary>
    public Harness(params string[] settings)
    {
        ScriptHost.Reset();
        File.WriteAllText(IniPath, string.Join("\n", settings
            .Select(s => (section: s.Substring(0, s.IndexOf('.')), line: s.Substring(s.IndexOf('.') + 1)))
            .GroupBy(s => s.section)
            .Select(g => $"[{g.Key}]\n" + string.Join("\n", g.Select(s => s.line)))));
        ResetScriptStatics();
        Player = ScriptHost.PlacePlayer(new Vector3(0, 0, 0));
    }

    public Ped Player { get; }
    public ImmersifyII Script { get; private set; }

    /// <summary>Creates the script as the host does, which runs its constructor.</summary>
    public ImmersifyII Start()
    {
        Script = (ImmersifyII)ScriptHost.Load(ScriptAssembly).Single();
        return Script;
    }

    /// <summary>Frames of 100 ms, so every frame reaches the script's 10 Hz part.</summary>
    public void Frames(int count, int ms = 100) => ScriptHost.RunFrames(count, ms);

    /// <summary>A file beside the script, removed when the test ends.</summary>
    public string WriteFile(string name, string text)
    {
        string path = Path.Combine(Dir, name);
        File.WriteAllText(path, text);
        _files.Add(path);
        return path;
    }

    public static List<string> Shown => GTA.UI.Screen.Shown;

    public static object Static(Type type, string field) =>
        type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);

    public void Dispose()
    {
        ScriptHost.Abort();
        foreach (var file in _files) File.Delete(file);
        File.WriteAllText(IniPath, ShippedIni);
        foreach (var file in new[] { "ImmersifyIIData.xml", "ImmersifyII.log" }) File.Delete(Path.Combine(Dir, file));
        ScriptHost.Reset();
    }

    /// <summary>
    /// The host loads scripts into a fresh domain, so their static state starts anew: every static
    /// field goes back to its default and every static initializer runs again. The settings are
    /// dropped last, so the script's constructor reads them from the file as on a first load (the
    /// companion's gang data, read from disk, loads when first used).
    /// </summary>
    private static void ResetScriptStatics()
    {
        _ = Config.DevMode;
        var types = ScriptAssembly.GetTypes().Where(t => !t.IsGenericTypeDefinition && !t.Name.Contains("<") && t != typeof(GangDataDynamic) && t != typeof(Config)).ToList();
        foreach (var type in types) System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);

        foreach (var type in types)
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!field.IsLiteral) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
        foreach (var type in types.Where(t => t.TypeInitializer != null)) type.TypeInitializer.Invoke(null, null);

        typeof(Config).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
    }
}
