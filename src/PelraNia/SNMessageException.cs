/*
 * An exception that carries only message text, with no inner exception or extra data.
 */
using PelraNia.Api2015;
using PelraNia.Interfaces;
using System;
using System.Runtime.CompilerServices;

namespace PelraNia
{
	public class SNMessageException : Exception
	{
		public SNMessageException(string message)
			: base(message)
		{
		}
	}
}
