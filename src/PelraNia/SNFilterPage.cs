/*
 * Base page for filter panels: a vertical stack whose subclasses override GetFilter and Clear. The
 * base GetFilter throws NotSupportedException.
 */
using System;
using PelraNia.Interfaces;

namespace PelraNia
{
    class SNFilterPage : TORVITRO.GGStackView
    {
        public SNFilterPage()
            : base(TORVITRO.GGOrientation.Vertical, 298, 298)
        {
        }

        public virtual SNEventFilter GetFilter(SNEventFilter source)
            => throw new NotSupportedException();

        public virtual void Clear()
        {
        }
    }
}
