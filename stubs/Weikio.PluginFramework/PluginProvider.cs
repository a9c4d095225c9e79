/*
 * Stand-in for the Weikio plug-in framework (not served here). PluginProvider finds the plug-in
 * types in the TransLens.Plugin.*.dll assemblies of a folder (by default the app's own folder).
 */
using System.Reflection;

namespace Weikio.PluginFramework.AspNetCore;

/// <summary>Finds the plug-in types beside the app.</summary>
public class PluginProvider(string? directory = null)
{
    private readonly string directory = directory ?? AppContext.BaseDirectory;
    private IReadOnlyList<Assembly>? assemblies;

    /// <summary>The public, concrete types of the plug-in assemblies that implement <typeparamref name="TContract"/>.</summary>
    public IReadOnlyList<Type> GetTypes<TContract>() =>
        [.. LoadAssemblies()
            .SelectMany(assembly => assembly.GetExportedTypes())
            .Where(type => type is { IsClass: true, IsAbstract: false } && typeof(TContract).IsAssignableFrom(type))];

    private IReadOnlyList<Assembly> LoadAssemblies() => assemblies ??=
    [
        .. Directory.EnumerateFiles(directory, "TransLens.Plugin.*.dll").Order().Select(path =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded =>
                loaded.GetName().Name == Path.GetFileNameWithoutExtension(path)) ?? Assembly.LoadFrom(path)),
    ];
}
