/*
 * Immutable spacing for the four edges: one value for all edges, a horizontal and vertical pair,
 * or each edge given separately. A bare Single converts implicitly to the uniform form.
 */
using System;

namespace TORVITRO;

public struct GGThickness
{
	public readonly Single 
		Left,
		Right,
		Top,
		Bottom;

	public GGThickness(Single value)
	{
		this.Left   = value;
		this.Right  = value;
		this.Top    = value;
		this.Bottom = value;
	}

	public GGThickness(Single valueX, Single valueY)
	{
		this.Left   = valueX;
		this.Right  = valueX;
		this.Top    = valueY;
		this.Bottom = valueY;
	}

	/// <summary>
	/// Arguments come as left, top, right, bottom, not in the order the fields are declared.
	/// </summary>
	public GGThickness(Single left, Single top, Single right, Single bottom)
	{
		this.Left   = left;
		this.Right  = right;
		this.Top    = top;
		this.Bottom = bottom;
	}

    /// <summary>
    /// Lets a number stand for a thickness: 8f gives 8 on every edge.
    /// </summary>
    public static implicit operator GGThickness(Single d) => new GGThickness(d);

}
