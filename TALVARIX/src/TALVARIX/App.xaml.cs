using System.Windows;

namespace TALVARIX
{
    /// <summary>
    /// Interacción lógica para App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
