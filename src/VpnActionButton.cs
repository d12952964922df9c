/*
 * Turns a phase string and an active flag into the button's brushes, icon visibility and short
 * animations. Show stores the new phase and publishes the caption through Status and the
 * automation item status. When the phase changes, it clears running animations and reapplies the
 * appearance. It then starts either a confirm sweep with a caption cross-fade (dialing or backoff
 * to online) or a dialing sweep with a rotating ring. Template parts are fetched in
 * OnApplyTemplate and may be absent, so every use checks for null. ResetAnimation runs on unload,
 * when the button is hidden, and before each new animation.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Aldemex.Windows;

public sealed class VpnActionButton : Button
{
    /// <summary>
    /// Defaults to empty; Show sets it to the title only while active, otherwise to empty.
    /// </summary>
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(string), typeof(VpnActionButton),
            new PropertyMetadata(""));
    /// <summary>
    /// Null until the first Show, so the first Show always counts as a phase change.
    /// </summary>
    private string? phase;
    private bool active;
    private FrameworkElement? eye;
    private FrameworkElement? power;
    private FrameworkElement? orbit;
    private FrameworkElement? check;
    private FrameworkElement? iris;
    private Border? beam;
    private TextBlock? status;
    private TextBlock? previous;
    /// <summary>
    /// Identifies the current sweep; a finished sweep hides the beam only if this still holds its
    /// own transform, so a reset or newer sweep is left alone.
    /// </summary>
    private TranslateTransform? beamPosition;

    public string Status { get => (string)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }

    public VpnActionButton()
    {
        Unloaded += (_, _) => ResetAnimation();
        IsVisibleChanged += (_, _) => { if (!IsVisible) ResetAnimation(); };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        eye = Part<FrameworkElement>("PART_Eye");
        power = Part<FrameworkElement>("PART_Power");
        orbit = Part<FrameworkElement>("PART_Orbit");
        check = Part<FrameworkElement>("PART_Check");
        iris = Part<FrameworkElement>("PART_Iris");
        // Fresh transforms give the dialing animation a rotate and a scale to drive; Animate skips
        // the ring unless both transforms are of these types.
        if (orbit is not null) orbit.RenderTransform = new RotateTransform();
        if (iris is not null) iris.RenderTransform = new ScaleTransform();
        beam = Part<Border>("PART_Beam");
        status = Part<TextBlock>("PART_Status");
        previous = Part<TextBlock>("PART_Previous");
        // Reapplies the current phase's look, since Show may have run before the template existed.
        SetAppearance();
    }

    public void Show(string nextPhase, bool isActive, string title)
    {
        var changed = nextPhase != phase;
        // Computed before phase is overwritten; true only for dialing or backoff moving to online,
        // e.g. "backoff" to "online".
        var confirmLock = phase is "dialing" or "backoff" && nextPhase == "online";
        // Captured before Status is replaced so the outgoing caption can fade out.
        var oldTitle = Status;
        phase = nextPhase; active = isActive; Status = isActive ? title : "";
        // Runs even when the phase is unchanged, so a new title still reaches automation clients.
        AutomationProperties.SetItemStatus(this, Status);
        // Same phase: only the caption updates and any running animation continues.
        if (!changed) return;
        ResetAnimation(); SetAppearance();
        // The appearance is already applied, so skipping here only drops the motion.
        if (!IsVisible || !SystemParameters.ClientAreaAnimation) return;
        if (confirmLock) Animate(oldTitle, true);
        else if (active && phase == "dialing") Animate("", false);
    }

    private T? Part<T>(string name) where T : DependencyObject => GetTemplateChild(name) as T;

    private void SetAppearance()
    {
        var online = phase == "online";
        var dialing = phase == "dialing";
        SetResourceReference(BackgroundProperty, online ? "Success" : dialing ? "AccentQuiet" : active ? "Surface" : "Tint");
        SetResourceReference(BorderBrushProperty, online ? "SuccessOutline" : dialing ? "ScanOutline" : active ? "Outline" : "Tint");
        SetResourceReference(ForegroundProperty, active ? "Ink" : "OnAccent");
        if (eye is not null) eye.Visibility = online || dialing ? Visibility.Visible : Visibility.Collapsed;
        if (power is not null) power.Visibility = online || dialing ? Visibility.Collapsed : Visibility.Visible;
        if (check is not null) check.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Animate(string oldStatus, bool confirmed)
    {
        // Without the beam part no animation runs at all, including the caption fade.
        if (beam is null) return;
        // 800 ms for the confirm sweep, 2520 ms for dialing; the dialing ring reuses this
        // duration.
        var duration = new Duration(TimeSpan.FromMilliseconds(confirmed ? 800 : 2520));
        beamPosition = new TranslateTransform();
        beam.Background = new LinearGradientBrush(
            [ new GradientStop(Colors.Transparent, 0), new GradientStop(confirmed ? Color.FromArgb(110, 53, 224, 132) : Color.FromArgb(40, 89, 244, 227), 0.73), new GradientStop(Colors.Transparent, 1) ],
            new(0, 0), new(1, 0)) { RelativeTransform = beamPosition };
        beam.Opacity = 1;
        var position = beamPosition;
        // Stop returns X to its base value when the sweep ends.
        var beamAnimation = new DoubleAnimation(-1, 1, duration) { FillBehavior = FillBehavior.Stop };
        if (confirmed) beamAnimation.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut };
        beamAnimation.Completed += (_, _) => { if (ReferenceEquals(beamPosition, position)) beam.Opacity = 0; };
        position.BeginAnimation(TranslateTransform.XProperty, beamAnimation);

        if (confirmed && previous is not null && status is not null)
        {
            previous.Text = oldStatus;
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(280)) { FillBehavior = FillBehavior.Stop };
            var outgoing = previous;
            // Clears the old caption once its 280 ms fade ends.
            fadeOut.Completed += (_, _) => outgoing.Text = "";
            previous.BeginAnimation(OpacityProperty, fadeOut);
            // Held at 0 so the caption stays hidden through the 75 ms start delay.
            status.Opacity = 0;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(365)) { BeginTime = TimeSpan.FromMilliseconds(75), FillBehavior = FillBehavior.Stop };
            var title = status;
            // With FillBehavior.Stop the opacity would fall back to the local 0, so it is set to 1
            // explicitly.
            fadeIn.Completed += (_, _) => title.Opacity = 1;
            status.BeginAnimation(OpacityProperty, fadeIn);
        }
        else if (!confirmed)
        {
            if (orbit?.RenderTransform is RotateTransform transform && iris?.RenderTransform is ScaleTransform scale)
            {
                // Iris grows from a quarter of its height to full over 520 ms.
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(520))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop
                });
                // Two full turns, from -85 to 635 degrees, over the sweep duration.
                transform.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(-85, -85 + 360 * 2, duration)
                {
                    FillBehavior = FillBehavior.Stop
                });
                // The ring stays opaque for 86% of the duration and then fades; at 2520 ms that is
                // about 2167 ms visible and 353 ms fading.
                orbit.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop, KeyFrames =
                {
                    new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0)),
                    new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.86)),
                    new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1))
                }, Duration = duration });
            }
        }
    }

    private void ResetAnimation()
    {
        // Passing null removes the animation clock, so the property returns to its base value.
        beamPosition?.BeginAnimation(TranslateTransform.XProperty, null);
        beamPosition = null;
        if (beam is not null) beam.Opacity = 0;
        previous?.BeginAnimation(OpacityProperty, null);
        if (previous is not null) previous.Text = "";
        status?.BeginAnimation(OpacityProperty, null);
        // Restores the caption that the confirm cross-fade set to 0.
        if (status is not null) status.Opacity = 1;
        orbit?.BeginAnimation(OpacityProperty, null);
        if (orbit?.RenderTransform is RotateTransform transform) transform.BeginAnimation(RotateTransform.AngleProperty, null);
        if (iris?.RenderTransform is ScaleTransform scale) scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }
}
