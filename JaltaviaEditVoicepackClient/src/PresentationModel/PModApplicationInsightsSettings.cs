/*
 * Offers the telemetry level as three selectable flags for a settings view. The constructor reads
 * the current ApplicationInsightsTelemetry.Level once and turns on the matching flag, the UI
 * changes flags through the properties, and Apply writes the chosen level back. Each setter raises
 * change notices for its own name and for the derived IsNotFullSelected and IsAnySelected it
 * feeds.
 */
namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    internal class PModApplicationInsightsSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Snapshot taken when the object is built, so later changes to the global level are not
        /// seen here.
        /// </summary>
        private readonly TelemetryLevel level = ApplicationInsightsTelemetry.Level;

        private bool isFullSelected;

        private bool isErrorsOnlySelected;

        private bool isNoneSelected;
        
        public event PropertyChangedEventHandler PropertyChanged;

        public PModApplicationInsightsSettings()
        {
            // Relies on the declared order of TelemetryLevel. A level at or above Full, or
            // Unknown, shows Full, while ErrorsOnly fails the first test and passes the second. A
            // level below None sets no flag, so IsAnySelected stays false.
            if (this.level >= TelemetryLevel.Full || this.level == TelemetryLevel.Unknown)
            {
                this.IsFullSelected = true;
            }
            else if (this.level >= TelemetryLevel.ErrorsOnly)
            {
                this.IsErrorsOnlySelected = true;
            }
            else if (this.level >= TelemetryLevel.None)
            {
                this.IsNoneSelected = true;
            }
        }

        public bool IsFullSelected
        {
            get => this.isFullSelected;

            set
            {
                this.isFullSelected = value;
                this.OnPropertyChanged(nameof(this.IsFullSelected));
                this.OnPropertyChanged(nameof(this.IsAnySelected));
            }
        }

        public bool IsErrorsOnlySelected
        {
            get => this.isErrorsOnlySelected;

            set
            {
                this.isErrorsOnlySelected = value;
                this.OnPropertyChanged(nameof(this.IsErrorsOnlySelected));
                this.OnPropertyChanged(nameof(this.IsNotFullSelected));
                this.OnPropertyChanged(nameof(this.IsAnySelected));
            }
        }

        public bool IsNoneSelected
        {
            get => this.isNoneSelected;

            set
            {
                this.isNoneSelected = value;
                this.OnPropertyChanged(nameof(this.IsNoneSelected));
                this.OnPropertyChanged(nameof(this.IsNotFullSelected));
                this.OnPropertyChanged(nameof(this.IsAnySelected));
            }
        }

        public bool IsNotFullSelected => this.IsNoneSelected || this.IsErrorsOnlySelected;

        public bool IsAnySelected => this.IsNoneSelected || this.IsErrorsOnlySelected || this.IsFullSelected;

        /// <summary>
        /// Checks the flags in the order Full, ErrorsOnly, None and writes only the first that is
        /// true. With no flag set, the global level is left as it was.
        /// </summary>
        public void Apply()
        {
            if (this.IsFullSelected)
            {
                ApplicationInsightsTelemetry.Level = TelemetryLevel.Full;
            }
            else if (this.IsErrorsOnlySelected)
            {
                ApplicationInsightsTelemetry.Level = TelemetryLevel.ErrorsOnly;
            }
            else if (this.IsNoneSelected)
            {
                ApplicationInsightsTelemetry.Level = TelemetryLevel.None;
            }
        }

        /// <summary>
        /// Callers pass names explicitly because they also announce derived properties.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
