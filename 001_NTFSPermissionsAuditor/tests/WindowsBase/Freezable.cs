// Test-only stand-in: the one WindowsBase member the program's models call (Permission freezes its brushes).
namespace System.Windows
{
    public class Freezable
    {
        public void Freeze() { }
    }
}
