/*
 * An empty-state view: a bold "no data" message above an "add server" button that calls the action
 * supplied to the constructor.
 */
namespace PelraNia {
    using System;
    using System.Drawing;
    using TORVITRO;

    class SNNoServersView : GGView {
        public Action OpenAddServerAction = null;

        public SNNoServersView(Action OpenAddServerAction) : base(320, 300) {
            this.OpenAddServerAction = OpenAddServerAction;

            // Integer division gives centers of (160, 30) and (160, 100). The 60-high text spans y
            // 0 to 60, and the 40-high button spans y 80 to 120.
            base.SubViews.AddRange(new GGView[] {
                new GGTextView(L.NoDataAvailable, 300, 60) {
                    TextAlign = TextAlign.Center,
                    Center = new PointF(320/2, 300/10),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    TailTruncation = false,
                    TextSize = 18,
                    IsTextBold = true,
                    TextColor = Constants.menu_color
                },
                new GGButtonView(L.AddServer, 150, 40, this.OnTap) {
                    Center = new PointF(320/2, 300/3),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    TextSize = 16,
                    CornerRadius = 4,
                    BackgroundColor = Constants.menu_color,
                    TextColor = Color.White
                }
            });
        }

        /// <summary>
        /// A null action makes the tap do nothing. Otherwise the call goes through
        /// GGUtils.TryInvoke.
        /// </summary>
        private void OnTap() {
            if (null != this.OpenAddServerAction) {
                GGUtils.TryInvoke(this.OpenAddServerAction);
            }
        }
    }
}
