/*
 * Minimal static App for tests: shell code reads Services from it, and every PushAll call is
 * queued in order so tests can check what reached the page.
 */
using System.Collections.Concurrent;

namespace CalvoFen.Lab;

/// <summary>测试侧的壳 App（WPF 在此不能加载）：只提供链接进来的壳文件用到的成员。</summary>
public static class App
{
    public static IServiceProvider? Services { get; set; }

    public static readonly bool UseDevServer = false;

    /// <summary>推给页面的消息，按先后留给测试查看。</summary>
    public static readonly ConcurrentQueue<(string Channel, object? Data)> Pushed = new();

    public static void PushAll(string channel, object? data) => Pushed.Enqueue((channel, data));
}
