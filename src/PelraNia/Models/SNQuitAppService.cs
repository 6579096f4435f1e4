/*
 * Ends the whole process at once through Java's System.exit with status 0.
 */
using Java.Lang;



namespace PelraNia.Models
{
    class SNQuitAppService
    {
        public static void Quit()
        {
            JavaSystem.Exit(0);
        }
    }
}
