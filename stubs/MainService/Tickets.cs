// 替身：替代真实后端的工单接口 api/ticket/*（我的工单、详情、新建、回复）与公告接口 api/broadcast/active，全部在内存中。
// 管理员（roles 含 admin）可查看、回复任意工单，其回复记为客服回复（isStaff=true）。
namespace MainService;

/// <summary>工单、回复与公告的内存存储。</summary>
public sealed class TicketStore
{
    public sealed class TicketReply
    {
        public string Author { get; init; } = string.Empty;
        public bool IsStaff { get; init; }
        public string Content { get; init; } = string.Empty;
        public DateTime CreatedAt { get; init; }
    }

    public sealed class Ticket
    {
        public int Id { get; init; }
        public int UserId { get; init; }
        public string Title { get; init; } = string.Empty;
        /// <summary>open（待处理/用户已追问）或 replied（客服已回复）。</summary>
        public string Status { get; set; } = "open";
        public string Content { get; init; } = string.Empty;
        public DateTime CreatedAt { get; init; }
        public DateTime UpdatedAt { get; set; }
        public List<TicketReply> Replies { get; } = [];
    }

    public sealed record Broadcast(int Id, string Title, string Content, DateTime StartAt, DateTime EndAt);

    private readonly object _lock = new();
    private readonly List<Ticket> _tickets = [];
    private readonly List<Broadcast> _broadcasts;

    /// <summary>预置公告：一条生效中、一条已过期（相对启动时刻）。</summary>
    public TicketStore()
    {
        var now = DateTime.UtcNow;
        _broadcasts =
        [
            new(1, "系统维护通知", "本周六 22:00-23:00 进行例行维护，期间行情推送可能短暂中断。", now.AddDays(-1), now.AddDays(30)),
            new(2, "春节休市安排", "春节期间 A 股休市，行情暂停更新。", now.AddDays(-40), now.AddDays(-10))
        ];
    }

    public List<Ticket> ListOf(int userId)
    {
        lock (_lock) return _tickets.Where(t => t.UserId == userId).OrderByDescending(t => t.UpdatedAt).ToList();
    }

    /// <summary>本人工单或管理员可见，否则 null。</summary>
    public Ticket? Find(int id, int userId, bool isAdmin)
    {
        lock (_lock) return _tickets.FirstOrDefault(t => t.Id == id && (isAdmin || t.UserId == userId));
    }

    public Ticket Create(int userId, string title, string content)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var ticket = new Ticket
            {
                Id = _tickets.Count == 0 ? 1 : _tickets.Max(t => t.Id) + 1,
                UserId = userId, Title = title, Content = content, CreatedAt = now, UpdatedAt = now
            };
            _tickets.Add(ticket);
            return ticket;
        }
    }

    /// <summary>追加回复：客服回复置 replied，用户追问置回 open。</summary>
    public void Reply(Ticket ticket, string author, bool isStaff, string content)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            ticket.Replies.Add(new TicketReply { Author = author, IsStaff = isStaff, Content = content, CreatedAt = now });
            ticket.Status = isStaff ? "replied" : "open";
            ticket.UpdatedAt = now;
        }
    }

    /// <summary>当前时刻在 [StartAt, EndAt) 内的公告。</summary>
    public List<Broadcast> Active()
    {
        var now = DateTime.UtcNow;
        return _broadcasts.Where(b => b.StartAt <= now && now < b.EndAt).ToList();
    }

    /// <summary>工单详情（含回复），回复在锁内复制。</summary>
    public object Detail(Ticket t)
    {
        lock (_lock)
            return new { t.Id, t.Title, t.Status, t.Content, t.CreatedAt, t.UpdatedAt, Replies = t.Replies.ToList() };
    }
}

/// <summary>工单与公告端点（均需令牌）。</summary>
public static class TicketEndpoints
{
    private sealed record CreateTicketRequest(string? Title, string? Content);
    private sealed record ReplyTicketRequest(string? Content);

    public static void MapTickets(this WebApplication app)
    {
        var group = app.MapGroup("api/ticket").RequireAuthorization();

        group.MapGet("my", (HttpContext http, TicketStore store) =>
            ApiResults.Ok(store.ListOf(http.User.UserId()).Select(t => new { t.Id, t.Title, t.Status, t.CreatedAt, t.UpdatedAt })));

        group.MapGet("{id:int}", (int id, HttpContext http, TicketStore store) =>
            store.Find(id, http.User.UserId(), http.User.IsAdmin()) is { } ticket
                ? ApiResults.Ok(store.Detail(ticket))
                : ApiResults.Fail(StatusCodes.Status404NotFound, "工单不存在"));

        group.MapPost("", (CreateTicketRequest request, HttpContext http, TicketStore store, ILogger<TicketStore> logger) =>
        {
            if (string.IsNullOrWhiteSpace(request.Title) || string.IsNullOrWhiteSpace(request.Content))
                return ApiResults.Fail(StatusCodes.Status400BadRequest, "标题和内容不能为空");
            var ticket = store.Create(http.User.UserId(), request.Title.Trim(), request.Content.Trim());
            logger.LogInformation("新工单 #{Id}：{Title}（{UserName}）", ticket.Id, ticket.Title, http.User.UserName());
            return ApiResults.Ok(store.Detail(ticket));
        });

        group.MapPost("{id:int}/reply", (int id, ReplyTicketRequest request, HttpContext http, TicketStore store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Content))
                return ApiResults.Fail(StatusCodes.Status400BadRequest, "回复内容不能为空");
            if (store.Find(id, http.User.UserId(), http.User.IsAdmin()) is not { } ticket)
                return ApiResults.Fail(StatusCodes.Status404NotFound, "工单不存在");
            // 管理员回复他人工单记为客服回复
            store.Reply(ticket, http.User.UserName(), http.User.IsAdmin() && ticket.UserId != http.User.UserId(), request.Content.Trim());
            return ApiResults.Ok(store.Detail(ticket));
        });

        app.MapGet("api/broadcast/active", (TicketStore store) => ApiResults.Ok(store.Active()))
            .RequireAuthorization();
    }
}
