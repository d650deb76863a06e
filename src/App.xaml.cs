using System.Windows;

namespace Application_Lock_With_CPU_DotNet
{
    public partial class App : Application
    {
    }
}
