namespace PelraNia
{
	/// <summary>
	/// Event levels, as SNUtils.GetColor colours them
	/// </summary>
	public static class SNEventPriority
	{
		public const int Low = 0;
		public const int Middle = 1;
		public const int High = 2;
		public const int Critical = 3;
	}
}
