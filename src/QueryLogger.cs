/*
 * Hooks a callback into EF Core logging so that each executed SQL command reaches the caller as
 * text plus parameter values. AddQueryLog turns on sensitive data logging, which puts parameter
 * values into the log messages. It then installs a provider whose loggers parse every message: the
 * statement lines are kept and the name='value' pairs become a dictionary.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EntityFramework.Extensions
{
    public class QueryLogItem
    {
        public readonly Dictionary<string, string> Parms;
        public readonly string Query;

        internal QueryLogItem(Dictionary<string, string> parms, string query)
        {
            this.Parms = parms;
            this.Query = query;
        }
    }

    public static class QueryLog_Extensions
    {
        public static DbContextOptionsBuilder AddQueryLog(this DbContextOptionsBuilder optionsBuilder, Action<QueryLogItem> onEachQuery)
        {
            optionsBuilder.EnableSensitiveDataLogging(true);
            optionsBuilder.UseLoggerFactory(LoggerFactory.Create(b => {
                b.AddProvider(new QueryLogProvider(onEachQuery));
            }));

            return optionsBuilder;
        }
    }

    public class QueryLogProvider : ILoggerProvider
    {
        private readonly Action<QueryLogItem> onQuery;

        public void Dispose() { }

        public ILogger CreateLogger(string categoryName)
        {
            // Every category gets a logger, so filtering happens in Log by message content, not by
            // category.
            return new QueryLogger(onQuery);
        }

        public QueryLogProvider(Action<QueryLogItem> onQuery)
        {
            this.onQuery = onQuery;
        }
    }

    internal class QueryLogger : ILogger
    {
        private readonly Action<QueryLogItem> onQuery;
        private readonly Regex rxPARM = new Regex(@"(@\S+)='(.*?)'", RegexOptions.IgnoreCase);

        internal QueryLogger(Action<QueryLogItem> onQuery)
        {
            this.onQuery = onQuery;
        }

        private static readonly string[] exceptLines = { "SELECT @@ROWCOUNT" };

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var message = state?.ToString();
            if (exception != null || string.IsNullOrEmpty(message)) {
                return;
            }

            var lines = message.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // Skips leading lines until one starts with SELECT, UPDATE or DELETE,
            // case-sensitively, then drops SELECT @@ROWCOUNT lines case-insensitively. A message
            // that never reaches such a line produces no callback.
            var useLines = lines
                .SkipWhile(p => !p.StartsWith("SELECT") && !p.StartsWith("UPDATE") && !p.StartsWith("DELETE"))
                .Where(p => !exceptLines.Any(el => p.StartsWith(el, true, CultureInfo.InvariantCulture)))
                .ToArray();

            if (!useLines.Any()) {
                return;
            }

            var ps = new Dictionary<string, string>();
            // Parameters are read only from the first message line; e.g. @p0='5', @p1='x' gives
            // @p0 → 5 and @p1 → x. A repeated name keeps its first value.
            foreach (Match m in rxPARM.Matches(lines.FirstOrDefault() ?? "")) {
                if (!ps.ContainsKey(m.Groups[1].Value)) {
                    ps.Add(m.Groups[1].Value, m.Groups[2].Value);
                }
            }

            onQuery(new QueryLogItem(ps, string.Join(Environment.NewLine, useLines)));
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }
    }
}
