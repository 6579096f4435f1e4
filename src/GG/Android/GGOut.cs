namespace GG.Android
{
	public static class GGOut
	{
		/// <summary>
		/// Puts the object into the variable as well and returns it, so a view made inside an
		/// initializer can be kept in a field
		/// </summary>
		public static T Out<T>(this T self, out T variable)
		{
			variable = self;
			return self;
		}
	}
}
