/*
 * Acts as an in-process publish/subscribe hub that keeps one Rx Subject per exact message type,
 * created on the first GetStream<T> call.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Analysis.Services.SignalR;

public sealed class MessageBus : IDisposable
{
    // 强类型管道缓存（泛型安全）
    private readonly ConcurrentDictionary<Type, object> _subjects = new();

    // 统一资源管理（自动释放）
    private readonly CompositeDisposable _disposables = new();
    private bool _disposed;

    /// <summary>
    /// 获取强类型数据流（订阅者调用）
    /// </summary>
    public IObservable<T> GetStream<T>()
    {
        // Subscribing after disposal throws, but publishing after disposal is silently ignored.
        if (_disposed) throw new ObjectDisposedException(nameof(MessageBus));

        // Subscribers receive the subject wrapped by AsObservable, so they cannot push messages
        // into it themselves.
        return ((ISubject<T>)_subjects.GetOrAdd(typeof(T), _ =>
        {
            var subject = new Subject<T>();
            _disposables.Add(subject); // 关联生命周期
            return subject;
        })).AsObservable();
    }

    /// <summary>
    /// 发布消息（服务端调用）
    /// </summary>
    public void Publish<T>(T message)
    {
        if (_disposed) return;

        // If no GetStream<T> call has created a subject for T yet, the message is dropped. The
        // lookup uses the exact static type T, so Publish<Derived> does not reach GetStream<Base>.
        if (_subjects.TryGetValue(typeof(T), out var subject))
        {
            ((ISubject<T>)subject).OnNext(message);
        }
    }

    // 实现IDisposable接口
    public void Dispose()
    {
        if (_disposed) return;

        // The flag is set first so that concurrent Publish calls return early while the subjects
        // are being disposed.
        _disposed = true;
        foreach (var subject in _subjects.Values)
        {
            (subject as IDisposable)?.Dispose();
        }
        _subjects.Clear();
        _disposables.Dispose();
    }
}
