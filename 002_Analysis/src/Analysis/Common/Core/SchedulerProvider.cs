using System.Reactive.Concurrency;

namespace Analysis.Common.Core
{
    /// <summary>
    /// 调度器提供者：UI 绑定的流在 MainThread 上观察
    /// </summary>
    public interface ISchedulerProvider
    {
        /// <summary>
        /// 主线程调度器
        /// </summary>
        IScheduler MainThread { get; }
    }

    /// <summary>
    /// 默认调度器提供者：取构造时调用方的同步上下文（UI 线程）；无同步上下文时退回当前线程
    /// </summary>
    public class DefaultSchedulerProvider : ISchedulerProvider
    {
        /// <summary>
        /// 构造函数（应在 UI 线程上创建）
        /// </summary>
        public DefaultSchedulerProvider()
        {
            MainThread = SynchronizationContext.Current is { } context
                ? new SynchronizationContextScheduler(context)
                : Scheduler.CurrentThread;
        }

        /// <inheritdoc />
        public IScheduler MainThread { get; }
    }

    /// <summary>
    /// 全局调度器入口（启动时初始化一次，静态访问）
    /// </summary>
    public static class SchedulerProvider
    {
        private static ISchedulerProvider? _current;

        /// <summary>
        /// 安装调度器提供者；传 null 则安装默认提供者
        /// </summary>
        public static void InitializeWithDefault(ISchedulerProvider? provider)
        {
            _current = provider ?? new DefaultSchedulerProvider();
        }

        /// <summary>
        /// 主线程调度器（未初始化时按默认提供者创建）
        /// </summary>
        public static IScheduler MainThread => (_current ??= new DefaultSchedulerProvider()).MainThread;
    }
}
