using System.Windows;

namespace LorvaTro
{
    public partial class App : Application
    {
    }
}
