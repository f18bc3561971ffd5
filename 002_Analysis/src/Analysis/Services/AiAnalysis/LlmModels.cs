/*
 * Request and response shapes for an OpenAI-compatible chat/completions gateway, plus the gateway
 * error type and the JSON that the prompt asks the model to return. The wire types are meant to be
 * serialized with LlmJsonOptions.Default, which turns PascalCase properties into snake_case keys
 * (ToolCallId becomes tool_call_id, EnableSearch becomes enable_search) and leaves every null
 * property out of the request. A tool round trip uses Tools and ToolChoice on the request,
 * ToolCalls on the returned assistant message, and a role=tool message whose ToolCallId matches
 * each call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Analysis.Services.AiAnalysis;

/// <summary>OpenAI 兼容协议的 JSON 选项：snake_case 字段名（tool_calls / finish_reason …），null 字段不发送。</summary>
public static class LlmJsonOptions
{
    /// <summary>
    /// One shared instance is enough because System.Text.Json caches type metadata per options
    /// object. Reading uses the same policy, so prompt_tokens and finish_reason bind to
    /// PromptTokens and FinishReason.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>chat/completions 请求体。</summary>
public class LlmChatRequest
{
    public string Model { get; set; } = string.Empty;
    public List<LlmChatMessage> Messages { get; set; } = [];
    /// <summary>
    /// Nullable so that leaving it unset omits the temperature key from the request instead of
    /// sending 0.
    /// </summary>
    public double? Temperature { get; set; }
    /// <summary>函数调用工具（web_search）；null 则不发送。</summary>
    public List<LlmToolDefinition>? Tools { get; set; }
    /// <summary>"auto" 由模型按需调用工具。</summary>
    public string? ToolChoice { get; set; }
    /// <summary>阿里云百炼专属的内置联网搜索标志（其他网关保持 null 不发送）。</summary>
    public bool? EnableSearch { get; set; }
}

/// <summary>对话消息（system / user / assistant / tool）。</summary>
public class LlmChatMessage
{
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// Nullable because an assistant message that only requests tools can carry no text; with the
    /// null-ignore option the key is then dropped when the message is sent back.
    /// </summary>
    public string? Content { get; set; }
    /// <summary>assistant 要求调用的工具（写回对话时须原样带上）。</summary>
    public List<LlmToolCall>? ToolCalls { get; set; }
    /// <summary>role=tool 时对应的工具调用 id。</summary>
    public string? ToolCallId { get; set; }
}

/// <summary>工具定义（type=function）。</summary>
public class LlmToolDefinition
{
    public string Type { get; set; } = "function";
    public LlmFunctionSpec Function { get; set; } = new();
}

/// <summary>函数说明：名称、用途描述与 JSON Schema 参数。</summary>
public class LlmFunctionSpec
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Kept as a raw JsonObject so the schema is written as given; the naming policy renames only
    /// class properties, not keys inside a JsonObject.
    /// </summary>
    public JsonObject? Parameters { get; set; }
}

/// <summary>模型发出的一次工具调用。</summary>
public class LlmToolCall
{
    public string? Id { get; set; }
    public string? Type { get; set; }
    public LlmToolCallFunction? Function { get; set; }
}

/// <summary>工具调用的函数名与参数 JSON 文本。</summary>
public class LlmToolCallFunction
{
    public string? Name { get; set; }
    /// <summary>
    /// The parameters arrive as JSON text in a string, not as an object, so they must be parsed
    /// separately.
    /// </summary>
    public string? Arguments { get; set; }
}

/// <summary>chat/completions 响应体。</summary>
public class LlmChatResponse
{
    /// <summary>
    /// A response without a choices key leaves this empty list rather than null.
    /// </summary>
    public List<LlmChatChoice> Choices { get; set; } = [];
    public LlmUsage? Usage { get; set; }
}

public class LlmChatChoice
{
    public LlmChatMessage? Message { get; set; }
    public string? FinishReason { get; set; }
}

/// <summary>token 用量。</summary>
public class LlmUsage
{
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
}

/// <summary>GET models 响应体。</summary>
public class LlmModelsResponse
{
    public List<LlmModelInfo> Data { get; set; } = [];
}

public class LlmModelInfo
{
    public string Id { get; set; } = string.Empty;
}

/// <summary>一轮对话的结果（取首个 choice）。</summary>
public class LlmChatResult
{
    public string Content { get; set; } = string.Empty;
    /// <summary>模型要求调用的工具；null 表示不调工具（最终答案）。</summary>
    public List<LlmToolCall>? ToolCalls { get; set; }
    public string? FinishReason { get; set; }
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
}

/// <summary>模型网关调用失败（文案已转成大白话，可直接展示给用户）。</summary>
public class LlmApiException : Exception
{
    /// <summary>
    /// Status code and snippet are optional so that the same type also covers failures with no HTTP
    /// response.
    /// </summary>
    public LlmApiException(string message, int? statusCode = null, string? snippet = null) : base(message)
    {
        StatusCode = statusCode;
        Snippet = snippet;
    }

    /// <summary>HTTP 状态码（连接失败/超时为 null）。</summary>
    public int? StatusCode { get; }

    /// <summary>响应正文片段（最多 300 字）。</summary>
    public string? Snippet { get; }
}

/// <summary>系统提示词要求模型输出的 JSON（评分可能带小数，由 AiPickService 取整并截到 0~10）。</summary>
public class AiPickLlmOutput
{
    public string? MarketSummary { get; set; }
    public List<AiPickLlmPick>? Picks { get; set; }
}

public class AiPickLlmPick
{
    /// <summary>
    /// Every field is nullable so that a key the model leaves out stays null instead of failing
    /// deserialization.
    /// </summary>
    public string? SecuCode { get; set; }
    public string? Name { get; set; }
    public double? HotScore { get; set; }
    public double? FundamentalScore { get; set; }
    public double? TechnicalScore { get; set; }
    public string? Reason { get; set; }
}
