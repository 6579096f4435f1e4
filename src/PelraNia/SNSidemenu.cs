/*
 * Builds a slide-in side menu: a full-size transparent button that hides the menu when tapped
 * outside the panel, holding a 200-wide scroll panel whose vertical stack carries the items. Show
 * places the panel just off the chosen edge, makes the overlay visible and animates the panel in
 * over 0.2 seconds; Hide animates it back out and only then hides the overlay. The overlay is 20
 * taller than requested and moved up by 20 so it also covers the strip above the view.
 */
using System;
using System.Drawing;
using TORVITRO;

namespace PelraNia {
    public class SNSidemenu: GGButtonView {
        readonly GGScrollView scrollView;
        readonly GGStackView stackView;

        /// <summary>
        /// Defaults to true, so the panel slides in from the right unless IsLeft is set; IsLeft is
        /// simply the negation.
        /// </summary>
        public bool IsRight {
            get => isRight;
            set => isRight = value;
        }

        public bool IsLeft {
            get => !IsRight;
            set => IsRight = !value;
        }

        private bool isRight = true;

        public Color Color {
            set => scrollView.BackgroundColor = value;
        }

        /// <summary>
        /// Items added here become rows of the vertical stack, below its 50-unit top padding.
        /// </summary>
        public GGViewCollection Items => stackView.SubViews;

        public float MenuWidth {
            set => scrollView.SetSize(value, scrollView.Size.Height);
        }

        public SNSidemenu(float width, float height): base(width, height + 20) {
            Position = new PointF(0, -20);
            height = height + 20;
            Action = this.Hide;
            AutoresizingMask = Autoresizing.WidthHeight;
            Visible = false;
            SubViews.Add(scrollView = new GGScrollView(200, height) {
                Position = new PointF(0, 0),
                AutoresizingMask = Autoresizing.LeftHeight,
                BackgroundColor = Color.FromArgb(191, Color.Black),
                SubViews = {
                    (stackView = new GGStackView(GGOrientation.Vertical, 200, height) {
                        Padding = new GGThickness(0, 50, 0, 0)
                    })
                }
            });
        }

        /// <summary>
        /// The autoresizing mask is set to the matching edge before the slide, so a later resize
        /// keeps the panel attached to the side it came from; animation errors are only logged.
        /// </summary>
        public async void Show() {
            try {
                if(IsLeft) {
                    scrollView.AutoresizingMask = Autoresizing.RightHeight;
                    scrollView.Position = new PointF(-scrollView.Size.Width, 0);
                    Visible = true;
                    await GGAnimation.MoveTo(0.2f, new PointF(0, 0)).Start(scrollView);
                } else {
                    scrollView.AutoresizingMask = Autoresizing.LeftHeight;
                    scrollView.Position = new PointF(Size.Width, 0);
                    Visible = true;
                    await GGAnimation.MoveTo(0.2f, new PointF(Size.Width - scrollView.Size.Width, 0)).Start(scrollView);
                }
            } catch(Exception ex) { GGDebug.LogException(ex); }
        }

        /// <summary>
        /// Visible is cleared only after the slide-out finishes, so the panel stays drawn while it
        /// moves off screen.
        /// </summary>
        public async void Hide() {
            try {
                if(IsLeft) {
                    await GGAnimation.MoveTo(0.2f, new PointF(-scrollView.Size.Width, 0)).Start(scrollView);
                    Visible = false;
                } else {
                    await GGAnimation.MoveTo(0.2f, new PointF(Size.Width, 0)).Start(scrollView);
                    Visible = false;
                }
            } catch(Exception ex) { GGDebug.LogException(ex); }
        }
    }
}
