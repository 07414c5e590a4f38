/*
 * Wizard page that shows the update settings through its data context and animates an image's zoom
 * as the mouse enters or leaves. Both handlers call one helper, which animates the horizontal and
 * vertical scale together over one second.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
    /// <summary>
    /// Interaction logic for UpdateVoicepackAirlinesCfgPage.xaml
    /// </summary>
    public partial class UpdateVoicepackAirlinesCfgPage
    {
        // ------------------------------------------------------------------

        public UpdateVoicepackAirlinesCfgPage()
        {
            InitializeComponent();
        }        

        // ------------------------------------------------------------------

        public UpdateVoicepackAirlinesCfgPage(PModUpdateVoicepackSettings settings) : this()
        {
            // The view's bindings resolve against this settings object, which is shared with the
            // caller rather than copied here.
            DataContext = settings;
        }

        // ------------------------------------------------------------------
        // Mouse event handlers that zoom the image.
        // ------------------------------------------------------------------

        private void ZoomMouseEnterEventHandler(object sender, RoutedEventArgs e)
        {
            // Zooms to 214/71, about 3.01 times the normal size.
            SetImageZoom(214.0 / 71.0);
        }

        // ------------------------------------------------------------------

        private void ZoomMouseLeaveEventHandler(object sender, RoutedEventArgs e)
        {
            // Returns to the normal size, starting from whatever scale the enter animation has
            // reached so far.
            SetImageZoom(1);
        }

        // ------------------------------------------------------------------

        private void SetImageZoom(double factor)
        {
            // Only a target value is given, so each animation starts from the transform's current
            // animated value, and a new call replaces the one still running.
            var scaleAnimation = new DoubleAnimation(factor, new Duration(TimeSpan.FromSeconds(1)));
            // With 0.33 for acceleration and 0.33 for deceleration, the middle 0.34 of the second
            // runs at constant speed; WPF rejects ratios whose sum exceeds 1.
            scaleAnimation.AccelerationRatio = 0.33;
            scaleAnimation.DecelerationRatio = 0.33;
            imageScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            // The same animation drives both axes, so the image keeps its aspect ratio while
            // zooming.
            imageScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }
    }
}
