/*
 * Wraps a non-interactive Android TextView for showing text. Each property is stored through
 * GGUtils.Setter with a handler that copies the value onto the native view. The constructor calls
 * every handler once so the native view matches the current values from the start. Static helpers
 * measure text width and wrapped height.
 */
using System;

using Android.Content;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Graphics;

namespace TORVITRO
{
    public class GGTextView : GGView
    {
        /// <summary>
        /// Both constants are 0, which OnTextAlignChanged maps to horizontal and vertical centring.
        /// </summary>
        public const int ALIGN_CENTER = 0;
        public const int LINE_CENTER = 0;

        private string _text = "";
        /// <summary>
        /// The size is in density-independent pixels, as OnTextSizeChanged applies it with
        /// ComplexUnitType.Dip.
        /// </summary>
        public float _textSize = 20;
        private int _textAlign = 0;
        public int _textLineAlign = 0;
        private System.Drawing.Color _textColor = System.Drawing.Color.Black;
        private bool _isTextBold = false;
        private bool _tailTruncation = false;

        public string Text
        {
            get { return _text; }
            set { GGUtils.Setter(ref _text, value, OnTextChanged); }
        }

        public float TextSize
        {
            get { return _textSize; }
            set { GGUtils.Setter(ref _textSize, value, OnTextSizeChanged); }
        }

        public int TextAlign
        {
            get { return _textAlign; }
            set { GGUtils.Setter(ref _textAlign, value, OnTextAlignChanged); }
        }

        public int TextLineAlign
        {
            get { return _textLineAlign; }
            set { GGUtils.Setter(ref _textLineAlign, value, OnTextLineAlignChanged); }
        }

        public System.Drawing.Color TextColor
        {
            get { return _textColor; }
            set { GGUtils.Setter(ref _textColor, value, OnTextColorChanged); }
        }

        public bool TailTruncation
        {
            get { return _tailTruncation; }
            set { GGUtils.Setter(ref _tailTruncation, value, OnTailTruncationChanged); }
        }

        public bool IsTextBold
        {
            get { return _isTextBold; }
            set { GGUtils.Setter(ref _isTextBold, value, OnIsTextBoldChanged); }
        }

        public GGTextView()
            : this("", 100, 20)
        {
        }

        private TextView _view;

        public GGTextView(string text, float width, float height) 
            : base(width, height)
        {
            // The native view is disabled, not clickable and not long-clickable, and its touch
            // listener is cleared below.
            _view = new TextView(Context)
            {
                Enabled = false,
                Clickable = false,
                LongClickable = false
            };

            _view.SetOnTouchListener(null);
            _view.SetBackgroundColor(Color.Transparent);
            _view.SetPadding(0, 0, 0, 0);

            Text = text;

            // These calls copy every value to _view whether or not the Setter calls above ran a
            // handler, for example when text equals the initial empty _text.
            OnTextChanged();
            OnTextSizeChanged();
            OnTextAlignChanged();
            OnTextLineAlignChanged();
            OnTextColorChanged();

            OnTailTruncationChanged();
            OnIsTextBoldChanged();
        }

        protected override View CreateAndroidView()
        {
            return _view;    
        }
        #region Events

        private void OnTextChanged()
        {
            _view.Text = Text;
        }

        private void OnTextSizeChanged()
        {
            _view.SetTextSize(global::Android.Util.ComplexUnitType.Dip, TextSize);
        }

        /// <summary>
        /// The sign of each value picks the side: TextAlign -1 with TextLineAlign 1 gives Left |
        /// Top, and 0 with 0 gives Center | CenterVertical.
        /// </summary>
        private void OnTextAlignChanged()
        {
            GravityFlags gravity = 0;

            // horizontal
            if (TextAlign < 0) gravity |= GravityFlags.Left;
            if (TextAlign == 0) gravity |= GravityFlags.Center;
            if (TextAlign > 0) gravity |= GravityFlags.Right;

            if (TextLineAlign < 0) gravity |= GravityFlags.Bottom;
            if (TextLineAlign == 0) gravity |= GravityFlags.CenterVertical;
            if (TextLineAlign > 0) gravity |= GravityFlags.Top;

            _view.Gravity = gravity;
        }

        private void OnTextLineAlignChanged()
        {
            // Gravity combines both alignments, so a change to either one rebuilds the whole
            // value.
            OnTextAlignChanged();
        }

        private void OnTextColorChanged()
        {
            _view.SetTextColor(GGUtils_Shared.GetAndroidColor(TextColor));
        }

        private void OnTailTruncationChanged()
        {            
            // With truncation on, the text is one line ending in an ellipsis. Turning it off
            // clears the ellipsis and allows several lines again.
            _view.Ellipsize = TailTruncation ? TextUtils.TruncateAt.End : null;
            _view.SetSingleLine(TailTruncation);
        }

        private void OnIsTextBoldChanged()
        {
            // Passing a null typeface leaves Android to pick its default face in the requested
            // style.
            _view.SetTypeface(null, IsTextBold ? TypefaceStyle.Bold : TypefaceStyle.Normal);
        }

        #endregion

        /// <summary>
        /// Returns the width of the widest line split on '\n', so "ab\nabcd" gives the width of
        /// "abcd". The Paint gets fontSize directly and no bold setting.
        /// </summary>
        public static float MeasureStringWidth(string text, float fontSize)
        {
            var paint = new Paint {TextSize = fontSize};

            float maxWidth = 0;
            foreach (var line in text.Split('\n'))
                maxWidth = Math.Max(maxWidth, paint.MeasureText(line));

            return maxWidth;
        }

        /// <summary>
        /// Measures on a temporary TextView, with the width capped at width times density in pixels
        /// and the height left unbounded. The result is converted back to units.
        /// </summary>
        public static float MeasureStringHeight(string text, float fontSize, float width)
        {
            try
            {
                var density = GGDirector.Instance.Density;

                var textView = new TextView(GGDirector.Instance.Activity);
                textView.SetText(text, TextView.BufferType.Normal);
                textView.SetTextSize(global::Android.Util.ComplexUnitType.Dip, fontSize);

                var widthSpec = View.MeasureSpec.MakeMeasureSpec((int)(width * density), MeasureSpecMode.AtMost);
                var heightSpec = View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);

                textView.Measure(widthSpec, heightSpec);

                return textView.MeasuredHeight/density;
            }
            catch (Exception e)
            {
                GGDebug.LogException(e);
                // On failure the height is estimated as lines times 1.25 times fontSize, so two
                // lines at size 20 give 50. Null text counts as one line.
                return (text??"").Split('\n').Length*(fontSize*1.25f);
            }                  
        }
    }
}
