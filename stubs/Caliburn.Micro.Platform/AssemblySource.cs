// Stand-in for Caliburn.Micro's WPF platform part: further assemblies the default view locator
// searches.
using System.Reflection;

namespace Caliburn.Micro
{
    public static class AssemblySource
    {
        public static readonly IObservableCollection<Assembly> Instance = new BindableCollection<Assembly>();
    }
}
