using System.Windows;

namespace FileBasket;

public partial class App : Application
{
}
