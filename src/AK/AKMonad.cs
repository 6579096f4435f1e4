/*
 * Wraps a possibly null value so steps run only while one is present: Select maps it, Do acts on
 * it, Else supplies a replacement when absent, and ToResult or the implicit conversion unwraps it.
 */
using System;

/// <summary>
/// Maybe-values: a chain of Select calls stops at the first null and Else gives the fallback
/// </summary>
public static class AKMonad
{
	public static AKMonad<T> ToMonad<T>(this T self)
	{
		return new AKMonad<T>(self);
	}

	public static AKMonad<TR> ToMonad<T, TR>(this T self, Func<T, TR> func)
	{
		return self.ToMonad().Select(func);
	}

	public static AKMonad<T> ToValueMonad<T>(this T self) where T : struct
	{
		return new AKMonad<T>(self);
	}

	public static AKMonad<TR> ToValueMonad<T, TR>(this T self, Func<T, TR> func) where T : struct
	{
		return self.ToValueMonad().SelectValue(func);
	}
}

public class AKMonad<T>
{
	readonly T value;
	readonly bool hasValue;

	public AKMonad(T value)
	{
		this.value = value;
		// Always true for a non-nullable value type.
		this.hasValue = value != null;
	}

	public AKMonad<TR> Select<TR>(Func<T, TR> func)
	{
		// An empty input stays empty only if TR can be null; with TR int it becomes a present 0.
		return hasValue ? new AKMonad<TR>(func(value)) : new AKMonad<TR>(default(TR));
	}

	public AKMonad<TR> SelectValue<TR>(Func<T, TR> func)
	{
		return Select(func);
	}

	public AKMonad<T> Do(Action<T> action)
	{
		if (hasValue)
			action(value);
		return this;
	}

	public AKMonad<T> Else(Func<T> func)
	{
		return hasValue ? this : new AKMonad<T>(func());
	}

	public T ToResult()
	{
		return hasValue ? value : default(T);
	}

	public static implicit operator T(AKMonad<T> self)
	{
		return self == null ? default(T) : self.ToResult();
	}
}
