/*
 * Registers, through Scrutor scanning, every class in the given assemblies that implements one of
 * three marker interfaces, with the lifetime its marker names: singleton, scoped or transient.
 * Each class is registered under all the interfaces it implements, including the marker itself.
 * The three scans run one after another over the same assemblies, so a class that carries two
 * markers is registered twice with different lifetimes.
 */
using System.Reflection;
using Analysis.Common.Core.Dependency;
using Microsoft.Extensions.DependencyInjection;
using Scrutor;

namespace Analysis.Di;

/// <summary>
/// 依赖注入扩展方法
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 按标记接口自动注册依赖项
    /// </summary>
    /// <param name="services">DI服务集合</param>
    /// <param name="assemblies">要扫描注册的程序集</param>
    /// <returns>当前DI容器</returns>
    public static IServiceCollection AddDependencyByMarkerInterfaces(this IServiceCollection services,
        params Assembly[] assemblies)
    {
        // 注册单例
        services.Scan(scan =>
            scan.FromAssemblies(assemblies)
                .AddClasses(classes => classes.AssignableTo<ISingletonDependency>())
                .AsImplementedInterfaces()
                .WithSingletonLifetime());


        // 注册作用域服务
        services.Scan(scan =>
            scan.FromAssemblies(assemblies)
                .AddClasses(classes => classes.AssignableTo<IScopedDependency>())
                .AsImplementedInterfaces()
                .WithScopedLifetime());

        // 注册瞬时服务
        services.Scan(scan =>
            scan.FromAssemblies(assemblies)
                .AddClasses(classes => classes.AssignableTo<ITransientDependency>())
                .AsImplementedInterfaces()
                .WithTransientLifetime());

        return services;
    }
}
