namespace Analysis.Common.Core.Dependency
{
    /// <summary>
    /// 标记接口：单例注册（由 AddDependencyByMarkerInterfaces 扫描）
    /// </summary>
    public interface ISingletonDependency
    {
    }

    /// <summary>
    /// 标记接口：作用域注册（由 AddDependencyByMarkerInterfaces 扫描）
    /// </summary>
    public interface IScopedDependency
    {
    }

    /// <summary>
    /// 标记接口：瞬时注册（由 AddDependencyByMarkerInterfaces 扫描）
    /// </summary>
    public interface ITransientDependency
    {
    }
}
