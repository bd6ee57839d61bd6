using System.Windows;

namespace ValnoRia
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
