/*
 * Logging for the maker's libraries, written over Serilog. A logger carries its name as the
 * source context. A LogMessage gathers the text, a priority, custom key-value pairs and an
 * exception through chained setters, and a warning writes it as one structured event with the
 * pairs as properties.
 */
using System;
using System.Collections.Generic;
using Serilog;

namespace Mirinex.Log;

public enum PriorityLevel
{
    Critical,
}

public class LogMessage
{
    public string Message { get; private set; }
    public PriorityLevel Level { get; private set; }
    public Exception Exception { get; private set; }
    public Dictionary<string, object> CustomKeyValues { get; } = new Dictionary<string, object>();

    public LogMessage SetMessage(string message)
    {
        Message = message;
        return this;
    }

    public LogMessage SetLevel(PriorityLevel level)
    {
        Level = level;
        return this;
    }

    public LogMessage SetCustomKeyValue(string key, object value)
    {
        CustomKeyValues[key] = value;
        return this;
    }

    public LogMessage SetException(Exception ex)
    {
        Exception = ex;
        return this;
    }
}

public class Logger
{
    readonly ILogger logger;

    Logger(ILogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// A null configuration gives a console logger that shows the properties, so a failure and
    /// its cache key can be seen.
    /// </summary>
    public static Logger CreateLogger(string name, LoggerConfiguration configuration)
    {
        configuration ??= new LoggerConfiguration().WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj} {Properties:j}{NewLine}{Exception}");
        return new Logger(configuration.CreateLogger().ForContext(Serilog.Core.Constants.SourceContextPropertyName, name));
    }

    public void Error(string message)
    {
        logger.Error("{Message:l}", message);
    }

    public void Error(string message, Exception ex)
    {
        logger.Error(ex, "{Message:l}", message);
    }

    public void Warning(LogMessage message)
    {
        var log = logger.ForContext("Priority", message.Level);
        foreach (var pair in message.CustomKeyValues) log = log.ForContext(pair.Key, pair.Value);
        log.Warning(message.Exception, "{Message:l}", message.Message);
    }
}
