using System.Windows;

namespace LikeChecker
{
    public partial class App : Application
    {
    }
}
