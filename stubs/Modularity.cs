// Stand-in for the Galralin framework: modules, their dependencies and the host's start call.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtetor.Galralin.Modularity;

public class ServiceConfigurationContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public abstract class GalralinModule
{
    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class DependsOnAttribute(params Type[] dependedModuleTypes) : Attribute
{
    public Type[] DependedModuleTypes { get; } = dependedModuleTypes;
}

public static class GalralinModuleServiceCollectionExtensions
{
    /// <summary>
    /// Runs ConfigureServices of every module reached from the startup module through [DependsOn],
    /// each once, dependencies first and the startup module last.
    /// </summary>
    public static IServiceCollection AddGalralinModules(this IServiceCollection services, Type startupModuleType)
    {
        var ordered = new List<Type>();
        Visit(startupModuleType, ordered);
        var context = new ServiceConfigurationContext(services);
        foreach (var moduleType in ordered)
        {
            ((GalralinModule)Activator.CreateInstance(moduleType)!).ConfigureServices(context);
        }

        return services;
    }

    private static void Visit(Type moduleType, List<Type> ordered)
    {
        if (ordered.Contains(moduleType))
        {
            return;
        }

        foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>()
                     .SelectMany(a => a.DependedModuleTypes))
        {
            Visit(dependency, ordered);
        }

        ordered.Add(moduleType);
    }
}
