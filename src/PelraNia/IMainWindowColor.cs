/*
 * Interface through which an implementation supplies the main window's color.
 */
namespace PelraNia
{
    public interface IMainWindowColor
    {
        System.Drawing.Color MainWindowColor();
    }
}
