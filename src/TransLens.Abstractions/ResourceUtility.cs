/*
 * Extension that finds a type's Properties.Resources class and wraps it in a
 * CustomResourceManager, keeping one manager per assembly.
 */
using System.Reflection;
using System.Resources;

namespace TransLens;

/// <summary>Caches one CustomResourceManager per assembly.</summary>
public static class ResourceUtility
{
    private static readonly Dictionary<Assembly, CustomResourceManager> ResManagerCache = new();

    public static ResourceManager? GetResourceManager(this Type declaringType)
    {
        var assembly = declaringType.Assembly;
        // The key is the assembly alone, so the first type resolved decides which Resources class
        // every later type from that assembly receives.
        if (ResManagerCache.TryGetValue(assembly, out var cachedManager)) return cachedManager;

        // Search the declaring type's namespace and its ancestors for Properties.Resources.
        var ns = declaringType.Namespace;
        Type? resType = null;
        // For namespace A.B.C this tries A.B.C, then A.B, then A.
        while (resType == null && ns != null)
        {
            resType = assembly.GetType(ns + ".Properties.Resources");
            var lastDot = ns.LastIndexOf('.');
            ns = lastDot > 0 ? ns[..lastDot] : null;
        }

        // A miss is not cached, so the search repeats on each later call.
        if (resType == null) return null;

        var manager = new CustomResourceManager(resType);
        ResManagerCache[assembly] = manager;
        return manager;
    }
}
