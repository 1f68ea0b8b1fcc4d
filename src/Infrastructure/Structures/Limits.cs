/*
 * Holds a generic Min and Max pair, which the second constructor copies, and event arguments that
 * carry one. Nothing enforces Min <= Max.
 */
using System;

namespace AutoFunctionLibrarySem.Infrastructure.Structures
{
	public class Limits<T>
	{
		public Limits(T min, T max)
		{
			Min = min;
			Max = max;
		}

		public Limits(Limits<T> src)
		{
			Min = src.Min;
			Max = src.Max;
		}

		public T Min { get; set; }
		public T Max { get; set; }
	}

	public class LimitsChangedEventArgs<T> : EventArgs
	{
		public Limits<T> Limits { get; private set; }

		public LimitsChangedEventArgs(Limits<T> limits)
		{
			Limits = limits;
		}
	}
}
