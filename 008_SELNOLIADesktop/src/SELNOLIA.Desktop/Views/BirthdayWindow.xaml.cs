/*
 * Birthday greeting that lists one or more notices, switches to a compact layout on narrow widths
 * and plays a one-off confetti animation. Each of the 36 pieces gets its own controllable
 * storyboard. The storyboards are kept in _animations so the Closed handler can stop them and
 * clear the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views
{
    public partial class BirthdayWindow : Window
    {
        /// <summary>
        /// The list is copied with ToArray, so later changes to the caller's list do not change
        /// what is shown.
        /// </summary>
        public IReadOnlyList<BirthdayNotice> Notices { get; }
        private readonly List<Storyboard> _animations = new();

        public BirthdayWindow(IReadOnlyList<BirthdayNotice> notices)
        {
            // An empty list is rejected before any UI is built.
            if (notices.Count == 0)
                throw new ArgumentException("Se requiere al menos un cumpleaños.");
            Notices = notices.ToArray();

            InitializeComponent();
            DialogViewportService.FitToWorkArea(this);
            BirthdayNames.ItemsSource = Notices;
            TxtHeading.Text = notices.Count == 1
                ? "Hoy está de cumpleaños"
                : "Hoy celebramos los cumpleaños de";

            // FitContent runs on every resize and once more on load, when ActualWidth is first
            // known.
            SizeChanged += (_, _) => FitContent();
            Loaded += (_, _) =>
            {
                FitContent();
                StartConfetti();
            };
            Closed += (_, _) =>
            {
                // Remove uses the same containing object, this, that Begin received.
                foreach (var storyboard in _animations)
                    storyboard.Remove(this);
                _animations.Clear();
                Confetti.Children.Clear();
            };
        }

        private void FitContent()
        {
            // The layout is compact below 500 px. For example, a 480 px window gives a 110 mascot
            // column, 14 padding, an 18 heading and a hidden wish text.
            var compact = ActualWidth < 500d;
            MascotColumn.Width = new GridLength(compact ? 110 : 240);
            RootBorder.Padding = new Thickness(compact ? 14 : 22);
            TxtHeading.FontSize = compact ? 18 : 23;
            // Tag carries the size for the names as a double, 17 or 23.
            BirthdayNames.Tag = compact ? 17d : 23d;
            BirthdayNames.Margin = new Thickness(0, compact ? 8 : 12, 0, compact ? 8 : 12);
            TxtWish.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            TxtInvitation.FontSize = compact ? 12 : 14;
        }

        private void StartConfetti()
        {
            // Confetti is skipped when the system turns off client-area animation, or when the
            // canvas has not been measured yet.
            if (!SystemParameters.ClientAreaAnimation || Confetti.ActualWidth <= 0)
                return;
            Color[] palette = {
                Color.FromRgb(255, 211, 116), Color.FromRgb(255, 100, 172),
                Color.FromRgb(93, 221, 192), Color.FromRgb(143, 202, 255)
            };
            // The fixed seed 173 gives the same confetti pattern every time the window opens.
            var random = new Random(173);
            for (var i = 0; i < 36; i++)
            {
                // Width ranges from 4 to 7 and height from 7 to 11. Colors cycle through the
                // four-entry palette by i % 4.
                var rectangle = new Rectangle
                {
                    Width = 4 + random.Next(4),
                    Height = 7 + random.Next(5),
                    Fill = new SolidColorBrush(palette[i % palette.Length]),
                    Opacity = .80,
                    RenderTransformOrigin = new Point(.5, .5)
                };
                // Child order matters: the property paths below address index 0 as the rotation
                // and index 1 as the translation.
                rectangle.RenderTransform = new TransformGroup
                {
                    Children = { new RotateTransform(), new TranslateTransform() }
                };
                // Each piece starts at a left position within the canvas width minus 10 (at least
                // 1) and at a top between -15 and -84, above the visible area.
                Canvas.SetLeft(rectangle, random.NextDouble() *
                    Math.Max(1d, Confetti.ActualWidth - 10d));
                Canvas.SetTop(rectangle, -15 - random.Next(70));
                Confetti.Children.Add(rectangle);

                var storyboard = new Storyboard();
                // Each piece falls from 0 to the canvas height plus 100 over 3.4 to 4.4 s, after a
                // start delay of up to 0.8 s.
                var fall = new DoubleAnimation(0, Confetti.ActualHeight + 100,
                    TimeSpan.FromSeconds(3.4 + random.NextDouble()))
                {
                    BeginTime = TimeSpan.FromSeconds(random.NextDouble() * .8)
                };
                Storyboard.SetTarget(fall, rectangle);
                Storyboard.SetTargetProperty(fall,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(TranslateTransform.Y)"));
                storyboard.Children.Add(fall);

                // Spins 240 to 649 degrees over 4.5 s.
                var rotate = new DoubleAnimation(0, random.Next(240, 650),
                    TimeSpan.FromSeconds(4.5));
                Storyboard.SetTarget(rotate, rectangle);
                Storyboard.SetTargetProperty(rotate,
                    new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)"));
                storyboard.Children.Add(rotate);

                // Fades from the initial 0.80 opacity to 0 between 4 s and 4.7 s.
                var endFade = new DoubleAnimation(.80, 0, TimeSpan.FromSeconds(.7))
                {
                    BeginTime = TimeSpan.FromSeconds(4)
                };
                Storyboard.SetTarget(endFade, rectangle);
                Storyboard.SetTargetProperty(endFade, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(endFade);
                _animations.Add(storyboard);
                // Passing true makes the storyboard controllable, which Remove in the Closed
                // handler needs.
                storyboard.Begin(this, true);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
