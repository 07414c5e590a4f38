using System;
using System.Collections.Generic;
using System.Threading;

namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// Usage and error reporting for the whole program. Does nothing until
    /// <see cref="TelemetryWriter"/> is set, may be called from any thread and never throws.
    /// Events and exceptions carry the command being run (<see cref="CreateCommandContext"/>);
    /// page views carry what was set for the page (<see cref="SetPageProperty"/>,
    /// <see cref="SetPageMetric"/>).
    /// </summary>
    public static class Telemetry
    {
        private static readonly object sync = new object();
        private static readonly Stack<PageContext> pageContexts = new Stack<PageContext>();
        private static readonly AsyncLocal<string> command = new AsyncLocal<string>();

        public static ITelemetryWriter TelemetryWriter { get; set; }

        public static void TrackEvent(string eventName)
        {
            Send(writer => writer.TrackEvent(eventName, CommandProperties(), null));
        }

        public static void TrackException(Exception exception)
        {
            Send(writer => writer.TrackException(exception, CommandProperties(), null));
        }

        public static void TrackTraceInformation(string message)
        {
            Send(writer => writer.TrackTraceInformation(message, CommandProperties(), null));
        }

        /// <summary>
        /// Reports the time spent on a page, with the properties and metrics set for it. Any type
        /// may be null.
        /// </summary>
        public static void TrackPageView(Type pageType, Type previousPageType, Type nextPageType, TimeSpan duration)
        {
            Dictionary<string, string> properties;
            Dictionary<string, double> metrics;
            lock (sync)
            {
                properties = new Dictionary<string, string>(Top.Properties);
                metrics = new Dictionary<string, double>(Top.Metrics);
            }
            properties["Previous Page"] = previousPageType?.Name ?? "";
            properties["Next Page"] = nextPageType?.Name ?? "";
            Send(writer => writer.TrackPageView(pageType?.Name ?? "(none)", duration, properties, metrics));
        }

        /// <summary>
        /// Starts the context of a page being entered.
        /// </summary>
        public static void PushPageContext()
        {
            lock (sync)
            {
                pageContexts.Push(new PageContext());
            }
        }

        /// <summary>
        /// Ends the context of the page being left; nothing when none was started.
        /// </summary>
        public static void PopPageContext()
        {
            lock (sync)
            {
                if (pageContexts.Count > 0)
                {
                    pageContexts.Pop();
                }
            }
        }

        public static void SetPageProperty(string name, string value)
        {
            lock (sync)
            {
                Top.Properties[name] = value;
            }
        }

        public static void SetPageMetric(string name, double value)
        {
            lock (sync)
            {
                Top.Metrics[name] = value;
            }
        }

        /// <summary>
        /// Reports a command and marks what is reported until the result is disposed as done by it.
        /// </summary>
        public static IDisposable CreateCommandContext(string commandName, string commandSource)
        {
            var context = new CommandContext(command.Value);
            command.Value = commandName;
            Send(writer => writer.TrackEvent("Command", new Dictionary<string, string> { { "Command", commandName }, { "Source", commandSource } }, null));
            return context;
        }

        public static void CollectFileInCaseOfError(string path)
        {
            Send(writer => writer.CollectFileInCaseOfError(path));
        }

        internal static void CollectFolderInCaseOfError(string path, string pattern, bool recursive)
        {
            Send(writer => writer.CollectFolderInCaseOfError(path, pattern, recursive));
        }

        internal static void CollectRegistryKeyInCaseOfError(string registryPath, string value)
        {
            Send(writer => writer.CollectRegistryKeyInCaseOfError(registryPath, value));
        }

        /// <summary>
        /// The user id the telemetry is sent under, or "" without a writer.
        /// </summary>
        public static string GetTelemetryUserId()
        {
            return TelemetryWriter?.GetTelemetryUserId() ?? "";
        }

        /// <summary>
        /// The current page's context; a first one is started when there is none.
        /// </summary>
        private static PageContext Top
        {
            get
            {
                if (pageContexts.Count == 0)
                {
                    pageContexts.Push(new PageContext());
                }
                return pageContexts.Peek();
            }
        }

        private static Dictionary<string, string> CommandProperties()
        {
            return command.Value == null ? null : new Dictionary<string, string> { { "Command", command.Value } };
        }

        private static void Send(Action<ITelemetryWriter> action)
        {
            var writer = TelemetryWriter;
            if (writer == null)
            {
                return;
            }
            try
            {
                action(writer);
            }
            catch (Exception ex)
            {
                // Reporting must not break what is being reported on.
                Console.WriteLine("Telemetry failed: " + ex);
            }
        }

        private sealed class PageContext
        {
            public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
            public readonly Dictionary<string, double> Metrics = new Dictionary<string, double>();
        }

        private sealed class CommandContext : IDisposable
        {
            private readonly string previousCommand;

            public CommandContext(string previousCommand)
            {
                this.previousCommand = previousCommand;
            }

            public void Dispose()
            {
                command.Value = previousCommand;
            }
        }
    }
}
