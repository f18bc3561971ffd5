/*
 * Signals that the server refused a refresh token; TokenService catches it, clears stored tokens
 * and returns empty.
 */
using System;

namespace Analysis.Common.Core.Token
{
    /// <summary>
    /// 表示刷新令牌已被服务端明确拒绝（过期、被撤销、主动踢出或已用于兑换等）。
    /// 调用方拿到此异常即表示当前会话应被清空并触发重新登录。
    /// 与网络/超时等临时性故障区分开，避免误伤本地仍然有效的卡密会话。
    /// </summary>
    public class RefreshTokenRejectedException : Exception
    {
        public RefreshTokenRejectedException(string message)
            : base(message)
        {
        }
    }
}
