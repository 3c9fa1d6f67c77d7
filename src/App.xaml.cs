using System.Windows;

namespace SollaVik;

public partial class App : Application { }
