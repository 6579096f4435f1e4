/*
 * A button that shows an icon. A full-size GGButtonView with empty title sits over a centred
 * GGImageView, so taps anywhere in the view run the action while the icon shows through. Every
 * constructor chains to the one taking an icon size, and those without one use 24.
 */
using System;
using System.Drawing;

namespace TORVITRO;

public class GGImageButtonView : GGView
{
    readonly GGImageView
        imageView;

    readonly GGButtonView
        buttonView;

    /// <summary>
    /// Reads and writes go straight to the image view, so the tint applies to the icon only.
    /// </summary>
    public Color TintColor
    {
        get => this.imageView.TintColor;
        set => this.imageView.TintColor = value;
    }

    /// <summary>
    /// Write-only: the image can be set but not read back through this view.
    /// </summary>
    public GGImageSource ImageSource
    {
        set => this.imageView.ImageSource = value;
    }

    public SizeF ImageSize
    {
        set 
        {
            this.imageView.Size   = value;
            // Recentres from the current view size: in a 100 by 40 view a resized icon is centred
            // at (50, 20).
            this.imageView.Center = new PointF(this.Size.Width/2, this.Size.Height/2);
        }
    }
    
    public GGImageButtonView(float width, float height, Action action) : this(24f, width, height, action)
    {
    }

    /// <summary>
    /// The name is assigned straight to ImageSource, which relies on an implicit conversion from
    /// String to GGImageSource.
    /// </summary>
    public GGImageButtonView(String name, float width, float height, Action action) : this(24f, width, height, action)
    {
        this.imageView.ImageSource = name;
    }

    public GGImageButtonView(String name, float iconSize, float width, float height, Action action) : this(iconSize, width, height, action)
    {
        this.imageView.ImageSource = name;
    }

    public GGImageButtonView(float iconSize, float width, float height, Action action) : base(width, height)
    {
        // LeftRightTopBottom keeps the icon at its size and centred when the view resizes.
        this.imageView  = new GGImageView(iconSize, iconSize)  { AutoresizingMask = Autoresizing.LeftRightTopBottom, Center = new PointF(width/2,height/2)};
        // WidthHeight lets the button stretch with the view so its tap area always covers it.
        this.buttonView = new GGButtonView("", width, height, action) { AutoresizingMask = Autoresizing.WidthHeight, Center = new PointF(width/2,height/2) };

        this.SubViews.Add(this.imageView);
        // Added after the image, so in the frame layout the button lies above it and receives the
        // touches.
        this.SubViews.Add(this.buttonView);
    }
}
