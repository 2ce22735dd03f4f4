// Test-only stand-in for the one WPF type that the program's EF entities name in their property
// signatures (Folder/Permission colours): with it EF Core can build its model on Linux. Nothing creates it.
namespace System.Windows.Media
{
    public class SolidColorBrush { }
}
