/*
 * Adds an ExceptionLocation property to each log event that carries an exception, naming the file,
 * method and line of the exception's first stack frame. Events without an exception pass through
 * unchanged. The extension method below attaches the enricher to a Serilog configuration as
 * Enrich.WithExceptionLocation().
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Diagnostics;

namespace Analysis.Logging
{
    /// <summary>
    /// 异常日志增强器：自动解析异常堆栈，提取具体的「文件+方法+行号」
    /// </summary>
    public class ExceptionLocationEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (logEvent.Exception != null)
            {
                // 解析异常堆栈，获取第一个调用帧（最顶层的调用位置）
                var stackTrace = new StackTrace(logEvent.Exception, true);
                // Frame 0 of an exception's trace is the point where it was thrown, the innermost
                // call, not where it was caught or logged.
                var frame = stackTrace.GetFrame(0);

                if (frame != null)
                {
                    var fileName = frame.GetFileName() ?? "未知";
                    var methodName = frame.GetMethod()?.Name ?? "未知";
                    // Without debug symbols the file name is null, so the placeholder text is
                    // used, and the line number comes back as 0.
                    var line = frame.GetFileLineNumber();

                    var locationStr = $"文件：{fileName}，方法：{methodName}，行号：{line}";
                    // AddPropertyIfAbsent leaves in place any ExceptionLocation value already on
                    // the event.
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ExceptionLocation", locationStr));
                }
                else
                {
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ExceptionLocation", "无法获取异常位置（无堆栈信息）"));
                }
            }
        }
    }

    /// <summary>
    /// 日志增强配置扩展
    /// </summary>
    public static class LoggerEnrichmentConfigurationExtensions
    {
        public static LoggerConfiguration WithExceptionLocation(this Serilog.Configuration.LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            return enrichmentConfiguration.With(new ExceptionLocationEnricher());
        }
    }
}
