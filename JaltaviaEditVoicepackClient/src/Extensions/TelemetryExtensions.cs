using System;
using System.Windows;
using Jaltavia.EditVoicepack.DomainModel;

namespace Jaltavia.EditVoicepack.Client.Extensions
{
    public static class TelemetryExtensions
    {
        /// <summary>
        /// Opens a telemetry command context for a command run from the UI; the source is the
        /// type name of the element the event came from (MenuItem, Button, TextBox...).
        /// </summary>
        public static IDisposable CreateTelemetryCommandContext(this RoutedEventArgs e, string commandName)
        {
            return Telemetry.CreateCommandContext(commandName, e.OriginalSource?.GetType().Name);
        }
    }
}
