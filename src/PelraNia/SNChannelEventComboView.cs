/*
 * A 200x200 slot that shows an event, a channel or a plan. It stacks three hidden child views of
 * the same size at the origin, and each one stretches with its parent. SetModel turns on every
 * child whose model is non-null, but only one child gets data, chosen in the order event, then
 * channel, then plan. Taps on a child are forwarded to this view's public actions, which are read
 * when the tap happens, so they can be assigned after construction.
 */
namespace PelraNia {
    using System;
    using System.Drawing;
    using System.Threading;
    using TORVITRO;
    using PelraNia.Interfaces;

    public class SNChannelEventComboView : GGView {
        public Action<ISNChannel> OpenVideoAction = null;
        public Action<ISNEvent, ISNEvent[]> OpenEventAction = null;
        public Action<ISNPlan>   OpenPlanAction = null;

        readonly SNChannelMiniatureView2 channelView;
        readonly SNEventView      eventView;
        readonly SNPlanMiniatureView planView;

        public SNChannelEventComboView() : base(200, 200) {
            base.SubViews.AddRange(
                channelView = new SNChannelMiniatureView2() {
                    Size = new SizeF(200, 200),
                    Position = new PointF(0, 0),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Visible = false,
                    OpenVideoAction = (it) => GGUtils.TryInvoke(this.OpenVideoAction, it)
                },
                eventView = new SNEventView() {
                    Size = new SizeF(200, 200),
                    Position = new PointF(0, 0),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Visible = false,
                    OpenEventAction = (e, ee) => GGUtils.TryInvoke(this.OpenEventAction, e, ee)
                },
                planView = new SNPlanMiniatureView() {
                    Size = new SizeF(200, 200),
                    Position = new PointF(0, 0),
                    AutoresizingMask = Autoresizing.WidthHeight,
                    Visible = false,
                    OpenPlanAction = (it) => GGUtils.TryInvoke(this.OpenPlanAction, it)
                }
            );
        }

        public void SetModel(ISNEvent @event, ISNChannel channel, ISNPlan plan, CancellationToken token) {
            // Visibility follows each argument on its own, so passing both an event and a channel
            // shows both views.
            this.eventView.Visible = null != @event;
            this.channelView.Visible = null != channel;
            this.planView.Visible = null != plan;

            if (null != @event) {
                // @event.Channel must be non-null here. The event view also receives that
                // channel's Events16 list.
                this.eventView.SetModel(@event, @event.Channel.Events16, token);

            } else if (null != channel) {
                this.channelView.SetModel(channel, token);

            } else if (null != plan) {
                this.planView.SetModel(plan, token);
            }
        }
    }
}
