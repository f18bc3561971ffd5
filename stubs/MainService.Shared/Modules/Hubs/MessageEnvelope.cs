// 替身：替代后端契约库 MainService.Shared 中的 MessageEnvelope（Hub「OnMessage」推送信封）。
namespace MainService.Shared.Modules.Hubs;

/// <summary>Hub 推送信封：MessageType 为主题名（见 SubscriptionTopics 的常量），Data 为该主题的载荷。</summary>
public class MessageEnvelope<T>
{
    public string MessageType { get; set; } = string.Empty;
    public T? Data { get; set; }
}
